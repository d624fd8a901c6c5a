using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using CyreTro.Os.App;

namespace telreRen
{
    /// <summary>
    /// Track Convertor
    /// </summary>
    internal class TrackConvertor : CustomCreationConverter<ITrack>
    {
        /// <summary>
        /// Create method
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override ITrack Create(Type objectType)
        {
            return new Track();
        }
    }

    /// <summary>
    /// Track of a playlist
    /// </summary>
    public class Track : ITrack
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Track()
        {
            this.Id = Guid.NewGuid().ToString();
            this.UpdateId = Guid.NewGuid().ToString();
            this.Created = DateTime.Now;
            this.LastModified = DateTime.Now;
            this.Position = 0;
            this.Version = telreRen.Playlist.kCurrentVersion;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aTrack"></param>
        public Track(ITrack aTrack)
        {
            this.Id = aTrack.Id;
            this.UpdateId = aTrack.UpdateId;
            this.Created = aTrack.Created;
            this.LastModified = aTrack.LastModified;
            this.Position = aTrack.Position;
            this.MediaDatum = aTrack.MediaDatum;
            this.Playlist = aTrack.Playlist;
            this.Version = aTrack.Version;
        }

        /// <summary>
        /// Track ID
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
        /// Track version
        /// </summary>
        [JsonConverter(typeof(VersionJsonConverter))]
        public Version Version { get; set; }

        /// <summary>
        /// Position in the playlist
        /// </summary>
        public uint Position { get; set; }

        /// <summary>
        /// Metadata
        /// </summary>
        [JsonConverter(typeof(MediaDatumJsonConverter))]
        public IMediaDatum MediaDatum { get; set; }

        /// <summary>
        /// Owning playlist; not stored, the playlist sets it when it is read back.
        /// </summary>
        [JsonIgnore]
        public IPlaylist Playlist { get; set; }
    }
}
