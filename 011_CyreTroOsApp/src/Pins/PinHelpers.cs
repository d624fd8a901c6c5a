using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.Os.App.Pins
{
    public static class PinHelpers
    {
        public const string kFilter = "filter";
        public const string kTokenId = "tokenId";
        public const string kPath = "path";
        public const string kResponse = "response";
        public const string kUdn = "udn";
        public const string kMeId = "me";

        /// <summary>
        /// BuildUri treats a null token and an empty token alike, as no token.
        /// </summary>
        const string kNoTokenId = null;

        public static string EncodeUrl(string url)
        {
            return Uri.EscapeDataString(url);
        }

        public static string BuildPinUri(string mode, ITag type, string itemId, Dictionary<string, string> query = null)
        {
            return BuildPinUri(mode, type.ToPinType(), itemId, query);            
        }

        public static string BuildPinUri(string mode, EPinType type, string itemId, Dictionary<string, string> query = null)
        {
            return BuildUri(mode, type.ToTypeString(), itemId, kNoTokenId, query);
        }

        public static string BuildPinUri(string mode, EPinType type, Dictionary<string, string> query)
        {
            return BuildUri(mode, type.ToTypeString(), null, kNoTokenId, query);
        }

        public static string BuildPinUriV2(string mode, ITag type, string itemId, string tokenId, Dictionary<string, string> query = null)
        {
            return BuildPinUriV2(mode, type.ToPinType(), itemId, tokenId, query);            
        }

        public static string BuildPinUriV2(string mode, EPinType type, string itemId, string tokenId, Dictionary<string, string> query = null)
        {
            return BuildUri(mode, type.ToTypeString(), itemId, tokenId, query);
        }

        public static string BuildPinUriV2(string mode, EPinType type, string tokenId, Dictionary<string, string> query)
        {
            return BuildUri(mode, type.ToTypeString(), null, tokenId, query);
        }

        static string BuildUri(string mode, string type, string itemId, string tokenId, Dictionary<string, string> additionalQuery)
        {
            // Tracks use the key trackId and every other type uses id.
            var idString = type == EPinType.Track.ToTypeString() ? "trackId" : "id";
            // Copies the caller's query together with its comparer, so the caller's dictionary is
            // never modified; the later Adds throw ArgumentException if the supplied query already
            // holds the id, version or token key.
            var query = additionalQuery == null ? new Dictionary<string, string>() : new Dictionary<string, string>(additionalQuery, additionalQuery.Comparer);

            if (itemId != null)
            {
                query.Add(idString, itemId);
            }
            else
            { 
                // When there is no item id, the caller's query has to carry the identifying keys.
                Do.Assert(additionalQuery != null, "Both itemId and query were null so can't construct a valid pin Uri"); 
            }

            int version = string.IsNullOrEmpty(tokenId) ? 1 : 2;

            switch (version)
            {
                case 1:
                    query.Add("version", "1");
                    break;
                case 2:
                    query.Add("version", "2");
                    query.Add("token", tokenId);
                    break;
            }

            // Pairs follow the dictionary's enumeration order, and keys and values are joined as
            // given, without escaping; EncodeUrl is a separate helper.
            var queryStrings = query.Select(x => x.Key + "=" + x.Value);

            return mode + "://" + type + "?" + string.Join("&", queryStrings);
        }
    }
}
