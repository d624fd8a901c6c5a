namespace CyreTro.Tidal
{
    public interface IPlaylist
    {
        string Uuid { get; }
        string Title { get; }
        string Description { get; }
        uint NumberOfTracks { get; }
        uint Duration { get; }
        string ArtworkUri(EArtworkResolution aResolution);
    }

    /// <summary>
    /// Playlist from the service's JSON; SquareImage is an image id.
    /// </summary>
    internal class Playlist : IPlaylist
    {
        public string Uuid { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public uint NumberOfTracks { get; set; }
        public uint Duration { get; set; }
        public string SquareImage { get; set; }

        public string ArtworkUri(EArtworkResolution aResolution)
        {
            return TidalClient.GetArtworkUri(SquareImage, (uint)aResolution, (uint)aResolution);
        }
    }

    public interface IBrowseRoot
    {
        /// <summary>
        /// The root it was listed under (featured, genres...); Path is its own segment below it.
        /// </summary>
        string RootType { get; }
        string Path { get; }
        string Name { get; }
        bool HasAlbums { get; }
        bool HasArtists { get; }
        bool HasPlaylists { get; }
        bool HasTracks { get; }
        string ArtworkUri(EArtworkResolution aResolution);
    }

    /// <summary>
    /// An entry of a browse root (a featured list, a genre, a mood); Image is an image id.
    /// </summary>
    internal class BrowseRoot : IBrowseRoot
    {
        public string RootType { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public bool HasAlbums { get; set; }
        public bool HasArtists { get; set; }
        public bool HasPlaylists { get; set; }
        public bool HasTracks { get; set; }
        public string Image { get; set; }

        public string ArtworkUri(EArtworkResolution aResolution)
        {
            return TidalClient.GetArtworkUri(Image, (uint)aResolution, (uint)aResolution);
        }
    }
}
