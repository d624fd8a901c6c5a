// Stand-in for the vendor's application newsfeed (cloud.vendor.example):
// /applications/<app>/notifications/feed.json gives the app's campaigns, each with adverts (a page
// and the targets it is for) and localised messages, from data/newsfeed.json.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class AppNewsfeed : WebService
    {
        private readonly JObject iData = (JObject)Data("newsfeed.json");

        public override IEnumerable<string> Hosts => new[] { "cloud.vendor.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            var parts = aRequest.Path.Trim('/').Split('/');
            if (parts.Length == 4 && parts[0] == "applications" && parts[2] == "notifications" && parts[3] == "feed.json" && iData[parts[1]] is JObject feed)
            {
                return WebReply.Json(feed);
            }
            return null;
        }
    }
}
