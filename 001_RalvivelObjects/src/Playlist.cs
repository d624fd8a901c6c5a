/*
 * Reads a playlist object into fixed members: title, url, a declared track count taken from
 * "size", images, actions and the track collection.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    /// <summary>
    /// As with Album, the track list is read from "content" and is also the browse content.
    /// </summary>
    internal class Playlist : RalvivelObject, IPlaylist {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
            public const string Tracks = "content";
            public const string Actions = "actions";
            public const string NumberOfTracks = "size";
        }

        internal Playlist(Id id,
            string title,
            string url,
            int numberOfTracks,
            IReadOnlyList<IImage> images,
            IRalvivelObjectCollection tracks,
            IReadOnlyList<IAction> actions) : base(id) {
            this.Title = title;
            this.Url = url;
            // The count arrives as a signed int and is clamped before the cast, because an
            // unchecked cast of a negative int to uint wraps: -1 would become 4294967295, but with
            // the clamp it becomes 0, while 25 stays 25.
            this.NumberOfTracks = (uint)((numberOfTracks < 0) ? 0 : numberOfTracks);
            this.Images = images;
            this.Tracks = tracks;
            this.Actions = actions;
        }

        public string Title { get; }

        public string Url { get; }

        public uint NumberOfTracks { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IRalvivelObjectCollection Tracks { get; }

        public IReadOnlyList<IAction> Actions { get; }

        /// <summary>
        /// Computed from Tracks on every read, so the two never differ.
        /// </summary>
        public IRalvivelObjectCollection BrowseContent => this.Tracks;

        public static IPlaylist FromJson(Id id, JToken json) {
            if (json is null) return null;

            // Value<int> gives 0 for a missing "size"; a missing images or actions member gives a
            // null list, not an empty one.
            return new Playlist(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                numberOfTracks: json.Value<int>(Fields.NumberOfTracks),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                tracks: RalvivelObjectCollection.FromJson(json[Fields.Tracks]),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson));
        }
    }
}
