/*
 * Represents an artist parsed from JSON. FromJson reads the title, url, images, actions and a
 * nested object collection under "content", and the constructor stores them in read-only
 * properties. The one-argument FromJson derives the Id from the JSON itself and calls the
 * two-argument form, which the type-keyed parser table also uses. Album calls the one-argument
 * form for its nested artist.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    internal class Artist : RalvivelObject, IArtist {

        public const string kTypeString = "artist";

        #region Fields

        public static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
            public const string Content = "content";
            public const string Actions = "actions";
        }

        #endregion

        #region Constructor

        internal Artist(
            Id id,
            string title,
            string url,
            IReadOnlyList<IImage> images,
            IRalvivelObjectCollection browseItems,
            IReadOnlyList<IAction> actions) : base(id) {

            this.Title = title;
            this.Url = url;
            this.Images = images;
            // The "content" collection becomes BrowseContent; it is null when the key is absent,
            // since RalvivelObjectCollection.FromJson returns null for a null token.
            this.BrowseContent = browseItems;
            this.Actions = actions;
        }
        #endregion

        #region Properties

        #region IArtist Impl

        public string Title { get; }

        public string Url { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IReadOnlyList<IAction> Actions { get; }

        #endregion 

        #region IBrowsableAiarbleObject impl

        public IRalvivelObjectCollection BrowseContent { get; }

        #endregion

        #endregion

        #region Json Parser

        public static IArtist FromJson(JToken json) {
            var objId = Id.FromJson(json);
            return (objId is null)
                ? null
                : FromJson(objId, json);
        }

        public static IArtist FromJson(Id id, JToken json) {
            // Album's JSON with no artist key leads here with a null token: the one-argument
            // overload builds an Unknown Id from it, and this check then returns null.
            if (json is null) return null;

            return new Artist(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                browseItems: RalvivelObjectCollection.FromJson(json[Fields.Content]),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson));
        }
        #endregion
    }
}
