/*
 * Builds a genre from one JSON object: title, url, images and actions are read directly, and the
 * "content" member is handed to the collection reader as its browse content, so a genre opens the
 * same way a listing does.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    internal class Genre : RalvivelObject, IGenre {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
            public const string Content = "content";
            public const string Actions = "actions";
        }

        internal Genre(Id id,
            string title,
            string url,
            IReadOnlyList<IImage> images,
            IRalvivelObjectCollection browseItems,
            IReadOnlyList<IAction> actions) : base(id) {
            this.Title = title;
            this.Url = url;
            this.Images = images;
            this.BrowseContent = browseItems;
            this.Actions = actions;
        }

        public string Title { get; }

        public string Url { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IReadOnlyList<IAction> Actions { get; }

        public IRalvivelObjectCollection BrowseContent { get; }

        /// <summary>
        /// Returns null for a null token. A missing images or actions member, or an item its parser
        /// rejects, gives a null list rather than an empty one, and a missing "content" passes a
        /// null token to the collection reader.
        /// </summary>
        public static IGenre FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Genre(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                browseItems: RalvivelObjectCollection.FromJson(json[Fields.Content]),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson));
        }
    }
}
