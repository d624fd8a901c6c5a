/*
 * Each locale array given to the endpoint's localisation function yields one of these, and the
 * endpoint builds its sessions and its tab list from the result.
 */
namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// The texts the Qobuz endpoint shows: its tab names and the titles of its lists.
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
        string PurchasedAlbums { get; }
        string PurchasedTracks { get; }
        string UserPlaylists { get; }
        /// <summary>
        /// DiscoverTab, PurchasedTab and MyQobuzTab are the three names FetchTabs joins with tag
        /// ids.
        /// </summary>
        string DiscoverTab { get; }
        string PurchasedTab { get; }
        string MyQobuzTab { get; }
        string NewReleases { get; }
        string QobuzPlaylists { get; }
        string MostStreamed { get; }
        string BestSellers { get; }
        string QobuzPicks { get; }
        string PressAwards { get; }
    }
}
