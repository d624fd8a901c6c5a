/*
 * Reads a language from an object with title and url members; Radio builds one from its "language"
 * member.
 */
using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// Browsed as a plain container: title and url.
    /// </summary>
    internal class Language : RalvivelObject, ILanguage {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
        }

        internal Language(Id id, string title, string url) : base(id) {
            this.Title = title;
            this.Url = url;
        }

        public string Title { get; }

        public string Url { get; }

        /// <summary>
        /// Returns null for a null token; a missing title or url reads as null instead of failing.
        /// </summary>
        public static ILanguage FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Language(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url));
        }
    }
}
