/*
 * Reads a radio station object into plain text fields, images, actions, a nested place and
 * language each parsed as its own container, and arrays of streams and networks. Each nested
 * place, language and network goes to Id.FromJson with its own token, not the station's.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    /// <summary>
    /// A radio station. A missing "streams" member gives null Streams, an empty one an empty list
    /// (the station is offline).
    /// </summary>
    internal class Radio : RalvivelObject, IRadio {

        private static class Fields {
            public const string Title = "title";
            public const string Slogan = "slogan";
            public const string Description = "description";
            public const string Url = "url";
            public const string Images = "images";
            public const string Actions = "actions";
            public const string Place = "place";
            public const string Language = "language";
            public const string Streams = "streams";
            public const string Networks = "networks";
        }

        internal Radio(Id id,
            string title,
            string slogan,
            string description,
            string url,
            IReadOnlyList<IImage> images,
            IReadOnlyList<IAction> actions,
            IPlace place,
            ILanguage language,
            IReadOnlyList<IStream> streams,
            IReadOnlyList<INetwork> networks) : base(id) {
            this.Title = title;
            this.Slogan = slogan;
            this.Description = description;
            this.Url = url;
            this.Images = images;
            this.Actions = actions;
            this.Place = place;
            this.Language = language;
            this.Streams = streams;
            this.Networks = networks;
        }

        public string Title { get; }

        public string Slogan { get; }

        public string Description { get; }

        public string Url { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IReadOnlyList<IAction> Actions { get; }

        public IPlace Place { get; }

        public ILanguage Language { get; }

        public IReadOnlyList<IStream> Streams { get; }

        public IReadOnlyList<INetwork> Networks { get; }

        /// <summary>
        /// Returns null for a null token; missing text members read as null.
        /// </summary>
        public static IRadio FromJson(Id id, JToken json) {
            if (json is null) return null;

            // Pulled out first because each token is used twice, once for its id and once for its
            // fields; a missing member gives a null token.
            var place = json[Fields.Place];
            var language = json[Fields.Language];

            // Full type names are needed here because this class's Place and Language properties
            // would otherwise be found instead of the types. Networks are built item by item
            // through a lambda, since each item needs an id from its own token; a missing
            // "networks" member gives null.
            return new Radio(
                id: id,
                title: json.Value<string>(Fields.Title),
                slogan: json.Value<string>(Fields.Slogan),
                description: json.Value<string>(Fields.Description),
                url: json.Value<string>(Fields.Url),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson),
                place: Ralvivel.Objects.Place.FromJson(Id.FromJson(place), place),
                language: Ralvivel.Objects.Language.FromJson(Id.FromJson(language), language),
                streams: json.ParseArrayOf<IStream>(Fields.Streams, Stream.FromJson),
                networks: json.ParseArrayOf<INetwork>(Fields.Networks, j => Network.FromJson(Id.FromJson(j), j)));
        }
    }
}
