/*
 * Wraps the url of one playable stream, read from an object's "url" member.
 */
using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    internal class Stream : IStream {
        private static class Fields { public const string Url = "url"; }

        private Stream(string url) {
            this.Url = url;
        }

        public string Url { get; }

        /// <summary>
        /// Returns null for a null token; a missing url gives a stream whose Url is null.
        /// </summary>
        public static IStream FromJson(JToken json) {
            if (json is null) return null;

            return new Stream(json.Value<string>(Fields.Url));
        }
    }
}
