// Stand-in for the Last.fm web API (ws.audioscrobbler.com/2.0/): method=artist.getinfo with an
// api_key from data/lastfm.json, the artist by name (any case) and lang; the biography comes in
// that language or English, with Last.fm's "read more" link, as summary and content. Answers in
// Last.fm's error form for a bad key, method or artist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class LastFm : WebService
    {
        private readonly JObject iData = (JObject)Data("lastfm.json");

        public override IEnumerable<string> Hosts => new[] { "ws.audioscrobbler.com" };

        public override WebReply Handle(WebRequest aRequest)
        {
            if (aRequest.Path.TrimEnd('/') != "/2.0")
            {
                return null;
            }
            if (!iData["apiKeys"].Any(k => (string)k == aRequest["api_key"]))
            {
                return Error(10, "Invalid API key - You must be granted a valid key by last.fm", 403);
            }
            if (aRequest["method"] != "artist.getinfo")
            {
                return Error(3, "Invalid Method - No method with that name in this package", 400);
            }
            var name = aRequest["artist"] ?? string.Empty;
            var artist = iData["artists"].FirstOrDefault(a => string.Equals((string)a["name"], name, StringComparison.OrdinalIgnoreCase));
            if (artist == null)
            {
                return Error(6, "The artist you supplied could not be found", 404);
            }
            var bios = (JObject)artist["bio"];
            var text = (string)(bios[aRequest["lang"] ?? "en"] ?? bios["en"]);
            var link = " <a href=\"" + artist["url"] + "\">Read more on Last.fm</a>";
            var summary = text.Split(new[] { ". " }, 2, StringSplitOptions.None)[0].TrimEnd('.') + ".";
            return WebReply.Json(new JObject
            {
                ["artist"] = new JObject
                {
                    ["name"] = artist["name"],
                    ["url"] = artist["url"],
                    ["bio"] = new JObject { ["summary"] = summary + link, ["content"] = text + link },
                },
            });
        }

        private static WebReply Error(int aCode, string aMessage, int aStatus)
        {
            return WebReply.Json(new JObject { ["error"] = aCode, ["message"] = aMessage }, aStatus);
        }
    }
}
