/*
 * Builds GET requests for each Qobuz endpoint the client uses, one method per call, with that
 * endpoint's query strings already added. URLs are relative paths passed through AppendToBaseUrl,
 * which returns them unchanged. No app_id or user token is set here; QobuzSession.Execute adds
 * those before sending, so these requests are meant to go through a session. The factory keeps no
 * state, so one instance can build any number of requests.
 */
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    public class QobuzRequestFactory
    {
        public IRestRequest GetFeaturedAlbums(string featuredSlug)
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("album/getFeatured"))
                              .AddQueryString("type", featuredSlug);
        }

        public IRestRequest GetFeaturedPlaylists(string featuredSlug)
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("playlist/getFeatured"))
                              .AddQueryString("type", featuredSlug);
        }

        /// <summary>
        /// Asks artist/get for the artist with its albums included through extra=albums, for
        /// example artist_id=42&amp;extra=albums.
        /// </summary>
        public IRestRequest GetArtistAlbums(uint artistId)
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("artist/get"))
                              .AddQueryString("artist_id", artistId)
                              .AddQueryString("extra", "albums");
        }

        public IRestRequest GetAlbumTracks(string albumId)
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("album/get"))
                              .AddQueryString("album_id", albumId);
        }

        public IRestRequest GetPlaylistTracks(string playlistId)
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("playlist/get"))
                              .AddQueryString("playlist_id", playlistId)
                              .AddQueryString("extra","tracks");
        }

        /// <summary>
        /// The three favourite methods hit the same endpoint and differ only in the type query
        /// string: albums, tracks or artists.
        /// </summary>
        public IRestRequest GetFavouriteAlbums()
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("favorite/getUserFavorites"))
                              .AddQueryString("type", "albums");
        }

        public IRestRequest GetFavouriteTracks()
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("favorite/getUserFavorites"))
                              .AddQueryString("type", "tracks");
        }

        public IRestRequest GetFavouriteArtists()
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("favorite/getUserFavorites"))
                              .AddQueryString("type", "artists");
        }

        public IRestRequest GetUserPlaylists()
        {
            return RestRequest.Get()
                              .WithUrl(AppendToBaseUrl("playlist/getUserPlaylists"));
        }

        /// <summary>
        /// Unlike the other builders, this URL is not passed through AppendToBaseUrl; since that
        /// method returns its argument unchanged, the result is the same relative path.
        /// </summary>
        public IRestRequest GetUserPurchases()
        {
            return RestRequest.Get()
                              .WithUrl("purchase/getUserPurchases");
        }

        /// <summary>
        /// Starts from GetUserPurchases and adds type=albums, so each call builds a fresh request.
        /// </summary>
        public IRestRequest GetUserPurchasedAlbums()
        {
            return GetUserPurchases()
                   .AddQueryString("type", "albums");
        }

        public IRestRequest GetUserPurchasedTracks()
        {
            return GetUserPurchases()
                   .AddQueryString("type", "tracks");
        }

        /// <summary>
        /// Kept relative, so the REST client resolves it against its base address, the
        /// QobuzSessionOptions.BaseUri it was built with.
        /// </summary>
        private string AppendToBaseUrl(string resourceUrl)
        {
            return resourceUrl;
        }
    }
}
