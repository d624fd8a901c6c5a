/*
 * Reads a place from an object with title and url members; Radio builds one from its "place"
 * member.
 */
using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// Browsed as a plain container: title and url.
    /// </summary>
    internal class Place : RalvivelObject, IPlace {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
        }

        internal Place(Id id, string title, string url) : base(id) {
            this.Title = title;
            this.Url = url;
        }

        public string Title { get; }

        public string Url { get; }

        /// <summary>
        /// Returns null for a null token; a missing title or url reads as null rather than
        /// throwing, so a sparse place still yields an object.
        /// </summary>
        public static IPlace FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Place(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url));
        }
    }
}
