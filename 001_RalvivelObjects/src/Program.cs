/*
 * Reads a program object into fixed members: title, url, images, actions, the "content" collection
 * as browse content, and whether the program has a fixed skip count.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    /// <summary>
    /// A mix the player streams from its catalogue URL, such as a "flow"; its entries are in
    /// "content".
    /// </summary>
    internal class Program : RalvivelObject, IProgram {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
            public const string Content = "content";
            public const string Actions = "actions";
            public const string HasFixedNumberOfSkips = "fixedskips";
        }

        internal Program(Id id,
            string title,
            string url,
            IReadOnlyList<IImage> images,
            IRalvivelObjectCollection browseItems,
            IReadOnlyList<IAction> actions,
            bool hasFixedNumberOfSkips) : base(id) {
            this.Title = title;
            this.Url = url;
            this.Images = images;
            this.BrowseContent = browseItems;
            this.Actions = actions;
            this.HasFixedNumberOfSkips = hasFixedNumberOfSkips;
        }

        public string Title { get; }

        public string Url { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IReadOnlyList<IAction> Actions { get; }

        public bool HasFixedNumberOfSkips { get; }

        public IRalvivelObjectCollection BrowseContent { get; }

        /// <summary>
        /// Returns null for a null token. As with the other items, a missing images or actions
        /// member gives a null list, and a missing "content" passes a null token to the collection
        /// reader.
        /// </summary>
        public static IProgram FromJson(Id id, JToken json) {
            if (json is null) return null;

            // Because fixedskips is read as bool? with a false fallback, a missing or JSON-null
            // member means no fixed skip count, while "fixedskips": true sets the flag.
            return new Program(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                browseItems: RalvivelObjectCollection.FromJson(json[Fields.Content]),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson),
                hasFixedNumberOfSkips: json.Value<bool?>(Fields.HasFixedNumberOfSkips) ?? false);
        }
    }
}
