// Stand-in for the EchoNest web API (developer.echonest.com/api/v4/): artist/images with an api_key
// from data/echonest.json and the artist by name (any case), paged by start and results, in
// EchoNest's response/status form (code 0 success, 1 bad key, 5 unknown artist).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class EchoNest : WebService
    {
        private readonly JObject iData = (JObject)Data("echonest.json");

        public override IEnumerable<string> Hosts => new[] { "developer.echonest.com" };

        public override WebReply Handle(WebRequest aRequest)
        {
            if (aRequest.Path.TrimEnd('/') != "/api/v4/artist/images")
            {
                return null;
            }
            if (!iData["apiKeys"].Any(k => (string)k == aRequest["api_key"]))
            {
                return Status(1, "Invalid key: Unknown", 400);
            }
            var name = aRequest["name"] ?? string.Empty;
            // Only the name parameter picks the artist in this stub; EchoNest also accepted an
            // artist id in its place.
            var artist = iData["artists"].FirstOrDefault(a => string.Equals((string)a["name"], name, StringComparison.OrdinalIgnoreCase));
            if (artist == null)
            {
                return Status(5, "The Identifier specified does not exist: " + name, 400);
            }
            var images = artist["images"].Select(u => new JObject { ["url"] = u }).ToList();
            var start = int.TryParse(aRequest["start"], out var s) ? s : 0;
            var results = int.TryParse(aRequest["results"], out var r) ? r : 15;
            var response = StatusJson(0, "Success");
            response["start"] = start;
            response["total"] = images.Count;
            response["images"] = new JArray(images.Skip(start).Take(results));
            return WebReply.Json(new JObject { ["response"] = response });
        }

        private static JObject StatusJson(int aCode, string aMessage)
        {
            return new JObject { ["status"] = new JObject { ["version"] = "4.2", ["code"] = aCode, ["message"] = aMessage } };
        }

        private static WebReply Status(int aCode, string aMessage, int aHttpStatus)
        {
            return WebReply.Json(new JObject { ["response"] = StatusJson(aCode, aMessage) }, aHttpStatus);
        }
    }
}
