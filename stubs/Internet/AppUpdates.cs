// Stand-in for the vendor's application update feed (cloud.vendor.example):
// /applications/<app>/updates.json lists the app's releases (version, quality, notes, a package for
// each platform) from data/updates.json, and /applications/<app>/packages/<file> serves each
// release's package (named relative to the feed). Downloads are counted while it runs.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    /// <summary>
    /// Answers a package download with text made of the app name and the release version repeated
    /// 2048 times, typed application/octet-stream, rather than the release's actual package file
    /// that a real update feed serves.
    /// </summary>
    public sealed class AppUpdates : WebService
    {
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("updates.json");
        private readonly Dictionary<string, int> iDownloads = new Dictionary<string, int>();

        public override IEnumerable<string> Hosts => new[] { "cloud.vendor.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            var parts = aRequest.Path.Trim('/').Split('/');
            if (parts.Length < 3 || parts[0] != "applications" || !(iData[parts[1]] is JObject app))
            {
                return null;
            }
            if (parts.Length == 3 && parts[2] == "updates.json")
            {
                return WebReply.Json(app);
            }
            if (parts.Length == 4 && parts[2] == "packages")
            {
                var release = app["releases"].FirstOrDefault(r => r["packages"].Values().Any(p => (string)p == "packages/" + parts[3]));
                if (release == null)
                {
                    return WebReply.Status(404, "no such package");
                }
                lock (iLock)
                {
                    iDownloads[parts[3]] = iDownloads.TryGetValue(parts[3], out var count) ? count + 1 : 1;
                }
                var package = string.Concat(Enumerable.Repeat(parts[1] + " " + release["version"] + " package\n", 2048));
                return WebReply.Text(package, "application/octet-stream");
            }
            return null;
        }

        public int Downloads(string aFile)
        {
            lock (iLock)
            {
                return iDownloads.TryGetValue(aFile, out var count) ? count : 0;
            }
        }
    }
}
