namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// The texts of the TIDAL browse screens in the user's language: tab names, the favourites
    /// lists and the names of the standard featured lists.
    /// </summary>
    public interface ILocalisation
    {
        string ArtistTab { get; }
        string AlbumTab { get; }
        string PlaylistTab { get; }
        string TrackTab { get; }
        string FavouriteArtists { get; }
        string FavouriteAlbums { get; }
        string FavouritePlaylists { get; }
        string FavouriteTracks { get; }
        string UserPlaylists { get; }
        string NewAlbums { get; }
        string NewPlaylists { get; }
        string NewTracks { get; }
        string RecommendedAlbums { get; }
        string RecommendedPlaylists { get; }
        string RecommendedTracks { get; }
        string TopAlbums { get; }
        string TopTracks { get; }
        string ExclusivePlaylists { get; }
        string WhatsNewTab { get; }
        string TidalRisingTab { get; }
        string GenreTab { get; }
        string LocalAlbums { get; }
        string LocalPlaylists { get; }
        string LocalTracks { get; }
        string MyTidalTab { get; }
    }
}
