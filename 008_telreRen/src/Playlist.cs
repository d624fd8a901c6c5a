/*
 * Defines the stored playlist and the Json.NET converter that builds it. PlaylistConvertor lets an
 * IPlaylist be deserialized as a Playlist and then points every track at the playlist just read.
 * Playlist has a constructor for a brand-new playlist and a copying constructor used to make
 * changed snapshots, and its identity is its Id alone.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using CyreTro.Os.App;

namespace telreRen
{
    /// <summary>
    /// Playlist Convertor
    /// </summary>
    internal class PlaylistConvertor : CustomCreationConverter<IPlaylist>
    {
        /// <summary>
        /// Create method
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override IPlaylist Create(Type objectType)
        {
            // Json.NET calls this to get the concrete object to fill whenever an IPlaylist is
            // requested.
            return new Playlist();
        }

        /// <summary>
        /// Deserialize method
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var playlist = base.ReadJson(reader, objectType, existingValue, serializer) as Playlist;
            var tracks = new List<ITrack>();
            // Each track is replaced by a new Track whose Playlist is this instance, so every
            // track refers to the playlist that holds it.
            foreach (var track in playlist.Tracks)
            {
                tracks.Add(new Track(track) { Playlist = playlist });
            }
            playlist.Tracks = tracks;
            return playlist;
        }
    }

    /// <summary>
    /// Playlist
    /// </summary>
    public class Playlist : IPlaylist
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Playlist()
        {
            // A new playlist gets a random Id and UpdateId, both timestamps set to the current
            // local time, Position 0, no tracks and the current version; MediaDatum stays null.
            this.Id = Guid.NewGuid().ToString();
            this.UpdateId = Guid.NewGuid().ToString();
            this.Created = DateTime.Now;
            this.LastModified = DateTime.Now;
            this.Position = 0;
            this.Tracks = new List<ITrack>();
            Version = kCurrentVersion;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aPlaylist"></param>
        public Playlist(IPlaylist aPlaylist)
        {
            // The Id is kept, so the copy equals its source under Equals; Version is copied as it
            // is, not reset to kCurrentVersion.
            this.Id = aPlaylist.Id;
            this.UpdateId = aPlaylist.UpdateId;
            this.Created = aPlaylist.Created;
            this.LastModified = aPlaylist.LastModified;
            this.Position = aPlaylist.Position;
            this.MediaDatum = aPlaylist.MediaDatum;

            var tracks = new List<ITrack>();
            foreach (var track in aPlaylist.Tracks)
            {
                // Each track becomes a new Track pointing at this copy, so replacing the copy's
                // track list leaves the source's list untouched.
                tracks.Add(new Track(track) { Playlist = this });
            }
            this.Tracks = tracks;

            this.Version = aPlaylist.Version;
        }

        /// <summary>
        /// Playlist ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Update ID
        /// </summary>
        public string UpdateId { get; set; }

        /// <summary>
        /// Date created
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Date last modified
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Playlist version
        /// </summary>
        [JsonConverter(typeof(VersionJsonConverter))]
        public Version Version { get; set; }

        /// <summary>
        /// Position of playlist
        /// </summary>
        public uint Position { get; set; }

        /// <summary>
        /// Metadata
        /// </summary>
        [JsonConverter(typeof(MediaDatumJsonConverter))]
        public IMediaDatum MediaDatum { get; set; }

        /// <summary>
        /// Tracks
        /// </summary>
        public IEnumerable<ITrack> Tracks { get; set; }


        #region Overrides of Object

        public override bool Equals(object obj)
        {
            // Any IPlaylist with the same Id counts as equal, whatever its tracks, metadata or
            // UpdateId.
            return (obj is IPlaylist) && ((IPlaylist)obj).Id == this.Id;
        }

        public override int GetHashCode()
        {
            // Hashes only the Id, matching Equals; the Id must be non-null here.
            return this.Id.GetHashCode();
        }

        #endregion

        /// <summary>
        /// Stamped on every playlist made by the parameterless constructor.
        /// </summary>
        public static Version kCurrentVersion = new Version(2, 0);
    }
}
