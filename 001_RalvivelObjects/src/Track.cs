/*
 * Reads a track object into its title and url, the nested album and artist, images, a duration,
 * streams and actions.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    /// <summary>
    /// A track is playable when it has streams; its album and artist are read in full.
    /// </summary>
    internal class Track : RalvivelObject, ITrack {

        private static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Album = "album";
            public const string Artist = "artist";
            public const string Images = "images";
            public const string Duration = "duration";
            public const string Streams = "streams";
            public const string Actions = "actions";
        }

        /// <summary>
        /// Takes every member ready-built and checks none of them, so null lists pass straight
        /// through.
        /// </summary>
        internal Track(Id id,
            string title,
            string url,
            IAlbum album,
            IArtist artist,
            IReadOnlyList<IImage> images,
            int duration,
            IReadOnlyList<IStream> streams,
            IReadOnlyList<IAction> actions) : base(id) {
            this.Title = title;
            this.Url = url;
            this.Album = album;
            this.Artist = artist;
            this.Images = images;
            this.Duration = duration;
            this.Streams = streams;
            this.Actions = actions;
        }

        public string Title { get; }

        public string Url { get; }

        public IAlbum Album { get; }

        public IArtist Artist { get; }

        public IReadOnlyList<IImage> Images { get; }

        public int Duration { get; }

        public IReadOnlyList<IStream> Streams { get; }

        public IReadOnlyList<IAction> Actions { get; }

        /// <summary>
        /// The album and artist readers receive only the nested token, with no id passed in, unlike
        /// this reader, which gets its id from the caller.
        /// </summary>
        public static ITrack FromJson(Id id, JToken json) {
            if (json is null) return null;

            // Value<int> gives 0 for a missing duration, so such a track reads as zero seconds
            // long; a missing "streams" member gives null Streams, and an empty array gives an
            // empty list.
            return new Track(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                album: Ralvivel.Objects.Album.FromJson(json[Fields.Album]),
                artist: Ralvivel.Objects.Artist.FromJson(json[Fields.Artist]),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                duration: json.Value<int>(Fields.Duration),
                streams: json.ParseArrayOf<IStream>(Fields.Streams, Stream.FromJson),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson));
        }
    }
}
