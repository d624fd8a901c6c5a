// Stand-in for Peldevio.Kazoo.Info.EchoNest: artist images from the EchoNest web API
// (artist/images; the first image is the profile image).
using System;
using System.Linq;
using System.Net;
using CyreTro.Os.App;
using Newtonsoft.Json.Linq;
using ohLog;

namespace Peldevio.Kazoo.Info.EchoNest
{
    public class EchoNestDataSource : IRelatedImagesSource
    {
        private const string kApiRoot = "http://developer.echonest.com/api/v4/";
        private readonly IWatchableThread iThread;
        private readonly ILog iLog;
        private readonly string iApiKey;

        public EchoNestDataSource(IWatchableThread aThread, ILog aLog, string aApiKey)
        {
            iThread = aThread;
            iLog = aLog;
            iApiKey = aApiKey;
        }

        /// <summary>
        /// The artist's first image, or null when EchoNest has none; a failed status is an error.
        /// </summary>
        public Query<IImage> GetProfileImage(string aArtist)
        {
            var uri = kApiRoot + "artist/images?format=json&results=1&start=0&name=" + WebUtility.UrlEncode(aArtist)
                + "&api_key=" + WebUtility.UrlEncode(iApiKey);
            return new Query<IImage>(iThread, "EchoNest.ProfileImage(" + aArtist + ")", iLog, async token =>
            {
                using (var response = await Query<IImage>.Client.GetAsync(uri, token))
                {
                    var reply = JObject.Parse(await response.Content.ReadAsStringAsync(token))["response"];
                    var status = reply?["status"];
                    if ((int?)status?["code"] != 0)
                    {
                        throw new Exception("EchoNest status " + status?["code"] + ": " + status?["message"]);
                    }
                    var url = (string)reply["images"]?.FirstOrDefault()?["url"];
                    return url == null ? null : new Image(new Uri(url));
                }
            });
        }
    }
}
