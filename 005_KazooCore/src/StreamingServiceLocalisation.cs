/*
 * Supplies the streaming endpoints' tab and list titles from the app's localised texts, with an
 * English fallback for each. The shared base builds every key from a service prefix and the
 * property name, and each service subclass adds its own titles under its prefix.
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// The tab and list titles the streaming endpoints share, from the app's localised texts; each
    /// key is the service's prefix followed by the property name.
    /// </summary>
    internal abstract class ServiceLocalisation
    {
        private readonly ILocalisedTextProvider iText;
        private readonly string iPrefix;

        /// <summary>
        /// Both values are kept as given; the prefix is put in front of every key unchanged, so it
        /// has to carry its own separator.
        /// </summary>
        protected ServiceLocalisation(ILocalisedTextProvider aText, string aPrefix)
        {
            iText = aText;
            iPrefix = aPrefix;
        }

        /// <summary>
        /// Returns the fallback when there is no text provider or it gives null; e.g. ArtistTab on
        /// the TIDAL subclass looks up "Tidal.ArtistTab" and falls back to "Artists".
        /// </summary>
        protected string Text(string aKey, string aFallback) => iText?.Text(iPrefix + aKey, aFallback) ?? aFallback;

        /// <summary>
        /// Keys come from nameof, so renaming one of these properties also changes the text key it
        /// reads.
        /// </summary>
        public string ArtistTab => Text(nameof(ArtistTab), "Artists");
        public string AlbumTab => Text(nameof(AlbumTab), "Albums");
        public string PlaylistTab => Text(nameof(PlaylistTab), "Playlists");
        public string TrackTab => Text(nameof(TrackTab), "Tracks");
        public string FavouriteArtists => Text(nameof(FavouriteArtists), "Favourite artists");
        public string FavouriteAlbums => Text(nameof(FavouriteAlbums), "Favourite albums");
        public string FavouritePlaylists => Text(nameof(FavouritePlaylists), "Favourite playlists");
        public string FavouriteTracks => Text(nameof(FavouriteTracks), "Favourite tracks");
        public string UserPlaylists => Text(nameof(UserPlaylists), "My playlists");
    }

    /// <summary>
    /// The TIDAL endpoint's tab and list titles, from the app's localised texts.
    /// </summary>
    internal class TidalLocalisation : ServiceLocalisation, CyreTro.Tidal.MediaEndpoint.ILocalisation
    {
        /// <summary>
        /// The prefix ends in a dot, so its keys read like "Tidal.WhatsNewTab".
        /// </summary>
        public TidalLocalisation(ILocalisedTextProvider aText)
            : base(aText, "Tidal.")
        {
        }

        /// <summary>
        /// These titles exist only for this service; the shared titles of the base are looked up
        /// under the same prefix.
        /// </summary>
        public string NewAlbums => Text(nameof(NewAlbums), "New albums");
        public string NewPlaylists => Text(nameof(NewPlaylists), "New playlists");
        public string NewTracks => Text(nameof(NewTracks), "New tracks");
        public string RecommendedAlbums => Text(nameof(RecommendedAlbums), "Recommended albums");
        public string RecommendedPlaylists => Text(nameof(RecommendedPlaylists), "Recommended playlists");
        public string RecommendedTracks => Text(nameof(RecommendedTracks), "Recommended tracks");
        public string TopAlbums => Text(nameof(TopAlbums), "Top albums");
        public string TopTracks => Text(nameof(TopTracks), "Top tracks");
        public string ExclusivePlaylists => Text(nameof(ExclusivePlaylists), "Exclusive playlists");
        public string WhatsNewTab => Text(nameof(WhatsNewTab), "What's new");
        public string TidalRisingTab => Text(nameof(TidalRisingTab), "TIDAL Rising");
        public string GenreTab => Text(nameof(GenreTab), "Genres");
        public string LocalAlbums => Text(nameof(LocalAlbums), "Local albums");
        public string LocalPlaylists => Text(nameof(LocalPlaylists), "Local playlists");
        public string LocalTracks => Text(nameof(LocalTracks), "Local tracks");
        public string MyTidalTab => Text(nameof(MyTidalTab), "My TIDAL");
    }

    /// <summary>
    /// The Qobuz endpoint's tab and list titles, from the app's localised texts.
    /// </summary>
    internal class QobuzLocalisation : ServiceLocalisation, CyreTro.Qobuz.MediaEndpoint.ILocalisation
    {
        /// <summary>
        /// Qobuz titles are read under the "Qobuz." prefix, e.g. "Qobuz.DiscoverTab" with
        /// "Discover" as fallback.
        /// </summary>
        public QobuzLocalisation(ILocalisedTextProvider aText)
            : base(aText, "Qobuz.")
        {
        }

        /// <summary>
        /// Shared titles such as ArtistTab read "Qobuz.ArtistTab", so the two services can be
        /// worded apart.
        /// </summary>
        public string PurchasedAlbums => Text(nameof(PurchasedAlbums), "Purchased albums");
        public string PurchasedTracks => Text(nameof(PurchasedTracks), "Purchased tracks");
        public string DiscoverTab => Text(nameof(DiscoverTab), "Discover");
        public string PurchasedTab => Text(nameof(PurchasedTab), "Purchased");
        public string MyQobuzTab => Text(nameof(MyQobuzTab), "My Qobuz");
        public string NewReleases => Text(nameof(NewReleases), "New releases");
        public string QobuzPlaylists => Text(nameof(QobuzPlaylists), "Qobuz playlists");
        public string MostStreamed => Text(nameof(MostStreamed), "Most streamed");
        public string BestSellers => Text(nameof(BestSellers), "Best sellers");
        public string QobuzPicks => Text(nameof(QobuzPicks), "Qobuz picks");
        public string PressAwards => Text(nameof(PressAwards), "Press awards");
    }

    /// <summary>
    /// Takes no text provider and defines no titles of its own.
    /// </summary>
    internal class CalmRadioLocalisation : CyreTro.CalmRadio.MediaEndpoint.ILocalisation
    {
    }
}
