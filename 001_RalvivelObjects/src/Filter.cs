/*
 * Represents a filter parsed from JSON: a title, a url, and a nested object collection under
 * "content" that serves as its browse content. It is created only through the two-argument
 * FromJson, with the Id parsed by the caller, as the parser table in RalvivelObject does.
 */
using Newtonsoft.Json.Linq;

#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {
    /// <summary>
    /// Also implements IGenericContainerItem, so it can be used wherever that interface is
    /// expected.
    /// </summary>
    internal class Filter : RalvivelObject, IFilter, IGenericContainerItem {

        internal const string kTypeString = "filter";

        #region Fields

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Content = "content";
        }

        #endregion

        #region Constructor

        internal Filter(
            Id id,
            string title,
            string url,
            IRalvivelObjectCollection browseItems) : base(id) {
            this.Title = title;
            this.Url = url;
            this.BrowseContent = browseItems;
        }

        #endregion

        #region Properties
        public string Title { get; }
        public string Url { get; }
        public IRalvivelObjectCollection BrowseContent { get; }

        #endregion

        #region Json Parser

        public static IFilter FromJson(Id id, JToken json) {
            if (json is null) return null;

            // The collection is parsed before construction; an absent "content" key gives a null
            // BrowseContent rather than failing the whole filter.
            var content = RalvivelObjectCollection.FromJson(json[Fields.Content]);

            return new Filter(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                content);
        }

        #endregion
    }
}
