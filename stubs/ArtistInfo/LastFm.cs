// Stand-in for Peldevio.Kazoo.Info.LastFm: artist biographies from the Last.fm web API
// (artist.getinfo, in the given language).
using System;
using System.Net;
using CyreTro.Os.App;
using Newtonsoft.Json.Linq;
using ohLog;

namespace Peldevio.Kazoo.Info.LastFm
{
    public class LastFmDataSource : IArtistBiographySource
    {
        private const string kApiRoot = "https://ws.audioscrobbler.com/2.0/";
        private readonly IWatchableThread iThread;
        private readonly ILog iLog;
        private readonly string iApiKey;
        private readonly string iLanguage;

        public LastFmDataSource(IWatchableThread aThread, ILog aLog, string aApiKey, string aLanguage)
        {
            iThread = aThread;
            iLog = aLog;
            iApiKey = aApiKey;
            iLanguage = aLanguage;
        }

        /// <summary>
        /// The artist's full biography, or null when Last.fm has none; an error reply is an error.
        /// </summary>
        public Query<IBiography> GetBiography(string aArtist)
        {
            var uri = kApiRoot + "?method=artist.getinfo&format=json&artist=" + WebUtility.UrlEncode(aArtist)
                + "&api_key=" + WebUtility.UrlEncode(iApiKey) + "&lang=" + WebUtility.UrlEncode(iLanguage);
            return new Query<IBiography>(iThread, "LastFm.Biography(" + aArtist + ")", iLog, async token =>
            {
                using (var response = await Query<IBiography>.Client.GetAsync(uri, token))
                {
                    var reply = JObject.Parse(await response.Content.ReadAsStringAsync(token));
                    if (reply["error"] != null)
                    {
                        throw new Exception("Last.fm error " + reply["error"] + ": " + reply["message"]);
                    }
                    var bio = reply["artist"]?["bio"];
                    var text = (string)bio?["content"];
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        text = (string)bio?["summary"];
                    }
                    return string.IsNullOrWhiteSpace(text) ? null : new Biography(text.Trim());
                }
            });
        }
    }
}
