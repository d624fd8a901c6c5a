/*
 * Defines the Tidal album and track shapes read from the service's JSON through Newtonsoft.Json,
 * each behind a read-only interface. The concrete classes keep settable properties for the
 * deserializer. Nested artist and album objects bind through JsonProperty names to Internal
 * properties and are exposed as the interface types. Artwork URIs come from the image id through
 * TidalClient.GetArtworkUri, with the resolution's value used as both width and height.
 */
using Newtonsoft.Json;

namespace CyreTro.Tidal
{
    public interface IAlbum
    {
        uint Id { get; }
        string Title { get; }
        IArtist Artist { get; }
        uint NumberOfTracks { get; }
        uint Duration { get; }
        /// <summary>
        /// "yyyy-MM-dd", or null.
        /// </summary>
        string ReleaseDate { get; }
        string ArtworkUri(EArtworkResolution aResolution);
    }

    /// <summary>
    /// Album from the service's JSON; Cover is an image id.
    /// </summary>
    internal class Album : IAlbum
    {
        public uint Id { get; set; }
        public string Title { get; set; }
        public uint NumberOfTracks { get; set; }
        public uint Duration { get; set; }
        public string ReleaseDate { get; set; }
        public string Cover { get; set; }

        /// <summary>
        /// The "artist" object binds here as a concrete Artist, because Newtonsoft cannot create an
        /// interface instance on its own.
        /// </summary>
        [JsonProperty(PropertyName = "artist")]
        public Artist ArtistInternal { get; set; }

        public IArtist Artist => ArtistInternal;

        public string ArtworkUri(EArtworkResolution aResolution)
        {
            // For EArtworkResolution.medium, (uint) gives 320, so the width and height are both
            // 320. Cover is passed on as it is, even when null.
            return TidalClient.GetArtworkUri(Cover, (uint)aResolution, (uint)aResolution);
        }
    }

    public interface ITrack
    {
        uint Id { get; }
        string Title { get; }
        uint Duration { get; }
        uint TrackNumber { get; }
        uint VolumeNumber { get; }
        IArtist Artist { get; }
        IAlbum Album { get; }
    }

    /// <summary>
    /// Track from the service's JSON; its album carries only id, title and cover.
    /// </summary>
    internal class Track : ITrack
    {
        public uint Id { get; set; }
        public string Title { get; set; }
        public uint Duration { get; set; }
        public uint TrackNumber { get; set; }
        public uint VolumeNumber { get; set; }

        [JsonProperty(PropertyName = "artist")]
        public Artist ArtistInternal { get; set; }

        /// <summary>
        /// Typed as Album, so a track's nested album can also build its artwork URI from its cover.
        /// </summary>
        [JsonProperty(PropertyName = "album")]
        public Album AlbumInternal { get; set; }

        public IArtist Artist => ArtistInternal;
        public IAlbum Album => AlbumInternal;
    }
}
