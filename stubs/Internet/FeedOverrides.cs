// Stand-in for the vendor's feed-override files (cloud.vendor.example): /applications/<app>/overrides.json
// gives the endpoints an app should use instead of its built-in ones, from data/overrides.json, with
// each https://<host>/<path> given as this stand-in's address for it.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class FeedOverrides : WebService
    {
        private readonly JObject iData = (JObject)Data("overrides.json");

        public override IEnumerable<string> Hosts => new[] { "cloud.vendor.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            var parts = aRequest.Path.Trim('/').Split('/');
            if (parts.Length != 3 || parts[0] != "applications" || parts[2] != "overrides.json" || !(iData[parts[1]] is JObject overrides))
            {
                return null;
            }
            var reply = (JObject)overrides.DeepClone();
            foreach (var value in reply.Properties().Select(p => p.Value).OfType<JValue>().Where(v => v.Value is string s && s.StartsWith("https://")))
            {
                value.Value = Server.Url(new Uri((string)value.Value));
            }
            return WebReply.Json(reply);
        }
    }
}
