/*
 * Builds GET requests for catalogue browsing and a user's favourites and playlists. Each method
 * joins the base URI to a resource template and fills its placeholders with AddUrlSegment, adding
 * query strings where the endpoint needs ordering or filtering. The factory holds only the base
 * URI and sends nothing itself.
 */
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Tidal
{
    public class TidalRequestFactory
    {
        private readonly string baseUri;

        /// <summary>
        /// baseUri is prefixed verbatim to every template, so it must end with a separator: "base/"
        /// plus "albums/{id}/tracks" gives "base/albums/{id}/tracks".
        /// </summary>
        public TidalRequestFactory(string baseUri)
        {
            this.baseUri = baseUri;
        }

        /// <summary>
        /// root and path fill the first two segments; the four browse methods below append
        /// playlists, artists, albums or tracks to the same template.
        /// </summary>
        public IRestRequest GetBrowseRootContainer(string root, string path)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("{root}/{path}"))
              .AddUrlSegment("root", root)
              .AddUrlSegment("path", path);
        }

        public IRestRequest GetBrowseRootPlaylists(string root, string path)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("{root}/{path}/playlists"))
              .AddUrlSegment("root", root)
              .AddUrlSegment("path", path);
        }

        public IRestRequest GetBrowseRootArtists(string root, string path)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("{root}/{path}/artists"))
              .AddUrlSegment("root", root)
              .AddUrlSegment("path", path);
        }

        public IRestRequest GetBrowseRootAlbums(string root, string path)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("{root}/{path}/albums"))
              .AddUrlSegment("root", root)
              .AddUrlSegment("path", path);
        }

        public IRestRequest GetBrowseRootTracks(string root, string path)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("{root}/{path}/tracks"))
              .AddUrlSegment("root", root)
              .AddUrlSegment("path", path);
        }

        public IRestRequest GetFavouriteAlbums(string userId)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("users/{id}/favorites/albums"))
              .AddUrlSegment("id", userId);
        }

        public IRestRequest GetFavouritePlaylists(string userId) 
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("users/{id}/favorites/playlists"))
              .AddUrlSegment("id", userId);
        }

        public IRestRequest GetFavouriteTracks(string userId)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("users/{id}/favorites/tracks"))
              .AddUrlSegment("id", userId);
        }

        /// <summary>
        /// Only favourite artists are requested in a set order, by name ascending.
        /// </summary>
        public IRestRequest GetFavouriteArtists(string userId) 
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("users/{id}/favorites/artists"))
              .AddUrlSegment("id", userId)
              .AddQueryString("order", "NAME")
              .AddQueryString("orderDirection", "ASC");
        }

        public IRestRequest GetUserPlaylists(string userId) 
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("users/{id}/playlists"))
              .AddUrlSegment("id", userId);
        }

        public IRestRequest GetAlbumTracks(uint albumId) 
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("albums/{id}/tracks"))
              .AddUrlSegment("id", albumId);
        }

        /// <summary>
        /// The filter query value is the enum member's name as given by ToString.
        /// </summary>
        public IRestRequest GetArtistAlbums(uint artistId, EAlbumTypeFilter typeFilter)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("artists/{id}/albums"))
              .AddUrlSegment("id", artistId)
              .AddQueryString("filter", typeFilter.ToString());
        }

        public IRestRequest GetPlaylistTracks(string playlistId)
        {
            return RestRequest.Get().WithUrl(AppendToBaseUrl("playlists/{id}/tracks"))
              .AddUrlSegment("id", playlistId);
        }

        /// <summary>
        /// Plain concatenation with no separator or escaping; the {…} placeholders stay in place
        /// for AddUrlSegment to replace.
        /// </summary>
        private string AppendToBaseUrl(string resource)
        {
            return string.Format("{0}{1}", baseUri, resource);
        }
    }
}
