/*
 * Represents an album parsed from a JSON object. FromJson reads each field under the keys in
 * Fields and hands nested images, artist, track collection and actions to their own parsers. It
 * passes the results to the constructor, which stores them in read-only properties. The
 * single-argument FromJson first builds the Id from the object's id array and then calls the
 * two-argument overload, which is also the form used by the type-keyed parser table in
 * RalvivelObject. The track collection also serves as the browse content.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    internal class Album : RalvivelObject, IAlbum {

        public const string kTypeString = "album";

        #region Fields

        /// <summary>
        /// JSON keys read by FromJson; tracks live under "content" and the track count under
        /// "size".
        /// </summary>
        public static class Fields {
            public const string Title = "title";
            public const string Url = "url";
            public const string Images = "images";
            public const string Tracks = "content";
            public const string Artist = "artist";
            public const string Actions = "actions";
            public const string ReleaseDate = "release";
            public const string NumberOfTracks = "size";
        }

        #endregion

        #region Constructor

        internal Album(Id id,
            string title,
            string url,
            DateTime? releaseDate,
            int numberOfTracks,
            IReadOnlyList<IImage> images,
            IArtist artist,
            IRalvivelObjectCollection tracks,
            IReadOnlyList<IAction> actions) : base(id) {

            this.Title = title;
            this.Url = url;
            this.Images = images;
            this.Artist = artist;
            this.Tracks = tracks;
            this.Actions = actions;
            this.ReleaseDate = releaseDate;
            // Negative counts are clamped to zero before the cast to uint, so -3 becomes 0 while
            // 12 stays 12; a negative int never reaches the uint cast.
            this.NumberOfTracks = (uint)((numberOfTracks < 0)
                                    ? 0
                                    : numberOfTracks);
        }

        #endregion

        #region Properties

        #region IAlbum Impl

        public string Title { get; }

        public string Url { get; }

        public DateTime? ReleaseDate { get; }

        public uint NumberOfTracks { get; }

        public IReadOnlyList<IImage> Images { get; }

        public IArtist Artist { get; }

        public IRalvivelObjectCollection Tracks { get; }
        #endregion

        #region IAiarbleObject impl

        public IReadOnlyList<IAction> Actions { get; }

        #endregion

        #region IBrowsableRalvivelObject impl

        /// <summary>
        /// Returns the same collection object as Tracks, so browsing an album lists its tracks.
        /// </summary>
        public IRalvivelObjectCollection BrowseContent => this.Tracks;

        #endregion

        #endregion

        #region Json Parser

        public static IAlbum FromJson(JToken json) {
            var objId = Id.FromJson(json);
            return (objId is null)
                ? null
                : FromJson(objId, json);
        }

        public static IAlbum FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new Album(
                id: id,
                title: json.Value<string>(Fields.Title),
                url: json.Value<string>(Fields.Url),
                releaseDate: DateTimeHelpers.ParseApiDateTime(json.Value<string>(Fields.ReleaseDate)),
                numberOfTracks: json.Value<int>(Fields.NumberOfTracks),
                images: json.ParseArrayOf<IImage>(Fields.Images, Image.FromJson),
                artist: Ralvivel.Objects.Artist.FromJson(json[Fields.Artist]),
                tracks: RalvivelObjectCollection.FromJson(json[Fields.Tracks]),
                actions: json.ParseArrayOf<IAction>(Fields.Actions, Action.FromJson));
        }

        #endregion
    }
}
