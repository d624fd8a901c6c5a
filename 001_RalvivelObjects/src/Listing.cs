/*
 * Reads a listing object into its title, url, images and the "content" collection that a browser
 * shows as its entries; the members are set once and never change.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    /// <summary>
    /// A list of items, such as the service's root ("index"); its entries are in "content".
    /// </summary>
    internal class Listing : RalvivelObject, IListing {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
            public const string Content = "content";
        }

        internal Listing(Id id,
            string title,
            string url,
            IReadOnlyList<IImage> images,
            IRalvivelObjectCollection browseItems) : base(id) {
            this.Title = title;
            this.Url = url;
            this.Images = images;
            this.BrowseContent = browseItems;
        }

        public string Title { get; }

        public string Url { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IRalvivelObjectCollection BrowseContent { get; }

        /// <summary>
        /// A missing images member gives null Images, not an empty list. The "content" token goes
        /// unchanged, or as null when absent, to the collection reader, which decides what missing
        /// content means.
        /// </summary>
        public static IListing FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Listing(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                browseItems: RalvivelObjectCollection.FromJson(json[Fields.Content]));
        }
    }
}
