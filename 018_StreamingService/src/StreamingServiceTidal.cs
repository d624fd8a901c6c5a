/*
 * Wires TIDAL into the streaming service layer. GetOAuthHandler builds the login handler against
 * the default auth base URI with fixed OAuth options. Create returns an OAuth-backed service whose
 * endpoint factory calls CreateEndpoint on each request, passing the captured dependencies plus
 * the credentials and subscription it receives. CreateEndpoint builds session options, a REST
 * client, an authenticator over the subscription and a media endpoint factory, and reports only
 * through callbacks. Localisation maps a set of text delegates onto ILocalisation and calls each
 * one on every read.
 */
using System;
using StreamingService.OAuth;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Tidal;
using CyreTro.Tidal.MediaEndpoint;

namespace StreamingService
{
    public static class StreamingServiceTidal
    {
        public const string kSupportedFirmware = "Davaar 80";
        /// <summary>
        /// The key the OAuth-backed service is built under in Create.
        /// </summary>
        public const string kServiceId = "tidalhifi.com";
        public const string kServiceName = "TIDAL";

        private const string kOAuthClientId = "YOUR_TIDAL_CLIENT_ID";
        private const string kOAuthClientSecret = "";
        private const string kOAuthScope = "r_usr+w_usr";
        private const string kOAuthLoginRedirect = "https://www.vendor.example/signin-oidc";
        
        public static IOAuthLoginHandler GetOAuthHandler(IHttpClientFactory httpClientFactory, ohLog.ILog log)
        {
            // Each call makes a new HTTP client and a new REST client for the auth base URI.
            var api = new RestApi(TidalSessionOptions.kDefaultAuthBaseUri, log, kServiceName, httpClientFactory.CreateClient());
            
            // Argument order is client id, secret, scope, then redirect.
            var options = new TidalOAuthHandler.Options(kOAuthClientId, kOAuthClientSecret, kOAuthScope, kOAuthLoginRedirect);
            var handler = new TidalOAuthHandler(api, options);
            return handler;
        }

        public static IOwnedStreamingService Create(
            ohLog.ILog log, 
            IWatchableThread thread,  
            IOAuthFactory oauthFactory,
            IHttpClientFactory httpClientFactory,
            bool verboseHttpLogging,
            Func<string[], ILocalisation> tidalLocalisation,
            IObservable<IStandardRoom> observableRoom,
            ILocalisedTextProvider textProvider = null)
        {
            // A null textProvider is passed as is to the default status localisation.
            var parameters = new OAuthBackedStreamingServiceConstructionParams(kServiceId, new DefaultStreamingServiceStatusLocalisation(textProvider))
            {
                EndpointFactory = new OAuthBackedEndpointFactory((credentials, subscription, cancellationToken, successCallback, failureCallback) =>
                {
                    // Runs for each endpoint request, with the credentials and subscription the
                    // service supplies and the dependencies captured from Create.
                    CreateEndpoint(log, thread, httpClientFactory, tidalLocalisation, verboseHttpLogging, credentials, subscription, cancellationToken, successCallback, failureCallback);
                })
            };

            // The oauthFactory is handed to the service and not used directly here.
            return new OAuthBackedStreamingService(log, oauthFactory, observableRoom, new SourceSelectionPolicyDelegate(SourceSelectionPolicies.PlaylistSourceRequired), parameters);
        }
        
        /// <summary>
        /// Returns nothing; the endpoint or the error reaches the caller only through
        /// successCallback or failureCallback.
        /// </summary>
        private static void CreateEndpoint(ohLog.ILog log, IWatchableThread thread, IHttpClientFactory httpClientFactory, Func<string[], ILocalisation> tidalLocalisation, bool verboseHttpLogging, StreamingService.OAuth.IOAuthCredentials credentials, IOAuthCredentialsSubscription subscription, System.Threading.CancellationToken cancellationToken, Action<IProxyMediaEndpoint> successCallback, Action<Exception> failureCallback)
        {
            // Each endpoint gets a fresh random GUID string and the token id from the credentials,
            // on the V1 API.
            var options = new TidalSessionOptions(ETidalApi.V1, Guid.NewGuid().ToString(), credentials.TokenId);
            // The base URI comes from the session options, and verboseHttpLogging switches logging
            // on this new client only.
            var api = new RestApi(options.BaseUri, log, kServiceName, httpClientFactory.CreateClient()) {LoggingEnabled = verboseHttpLogging};
            // The authenticator and the media endpoint factory share one RestApi and one set of
            // session options.
            var authenticator = new TidalOAuthAuthenticator(api, subscription);
            var mediaEndpointFactory = new TidalMediaEndpointFactory(authenticator, new TagManager(), thread, tidalLocalisation, log, api, options);
            mediaEndpointFactory.Create(cancellationToken, successCallback, failureCallback);
        }

        /// <summary>
        /// Adapts 25 text delegates to ILocalisation. Each property calls its delegate on every
        /// read, so no text is cached.
        /// </summary>
        private class Localisation : ILocalisation
        {
            private readonly Func<string> artistTab;
            private readonly Func<string> albumTab;
            private readonly Func<string> playlistTab;
            private readonly Func<string> trackTab;
            private readonly Func<string> myArtists;
            private readonly Func<string> myAlbums;
            private readonly Func<string> myPlaylists;
            private readonly Func<string> myTracks;
            private readonly Func<string> userPlaylists;
            private readonly Func<string> newAlbums;
            private readonly Func<string> newPlaylists;
            private readonly Func<string> newTracks;
            private readonly Func<string> recommendedAlbums;
            private readonly Func<string> recommendedPlaylists;
            private readonly Func<string> recommendedTracks;
            private readonly Func<string> topAlbums;
            private readonly Func<string> topTracks;
            private readonly Func<string> exclusivePlaylists;
            private readonly Func<string> localAlbums;
            private readonly Func<string> localPlaylists;
            private readonly Func<string> localTracks;
            private readonly Func<string> whatsNewTab;
            private readonly Func<string> tidalRisingTab;
            private readonly Func<string> genreTab;
            private readonly Func<string> myTidalTab;

            /// <summary>
            /// Parameter order differs from field order: whatsNewTab, tidalRisingTab and genreTab
            /// come before the three local delegates, and myTidalTab comes last. Callers must pass
            /// them in this order.
            /// </summary>
            public Localisation(
                Func<string> artistTab,
                Func<string> albumTab,
                Func<string> playlistTab,
                Func<string> trackTab,
                Func<string> myArtists,
                Func<string> myAlbums,
                Func<string> myPlaylists, 
                Func<string> myTracks, 
                Func<string> userPlaylists,
                Func<string> newAlbums, 
                Func<string> newPlaylists, 
                Func<string> newTracks,
                Func<string> recommendedAlbums, 
                Func<string> recommendedPlaylists,
                Func<string> recommendedTracks, 
                Func<string> topAlbums, 
                Func<string> topTracks,
                Func<string> exclusivePlaylists, 
                Func<string> whatsNewTab, 
                Func<string> tidalRisingTab,
                Func<string> genreTab,
                Func<string> localAlbums,
                Func<string> localPlaylists,
                Func<string> localTracks,
                Func<string> myTidalTab)
            {
                // Stores the delegates without calling or checking them.
                this.artistTab = artistTab;
                this.albumTab = albumTab;
                this.playlistTab = playlistTab;
                this.trackTab = trackTab;
                this.myArtists = myArtists;
                this.myAlbums = myAlbums;
                this.myPlaylists = myPlaylists;
                this.myTracks = myTracks;
                this.userPlaylists = userPlaylists;
                this.newAlbums = newAlbums;
                this.newPlaylists = newPlaylists;
                this.newTracks = newTracks;
                this.recommendedAlbums = recommendedAlbums;
                this.recommendedPlaylists = recommendedPlaylists;
                this.recommendedTracks = recommendedTracks;
                this.topAlbums = topAlbums;
                this.topTracks = topTracks;
                this.exclusivePlaylists = exclusivePlaylists;
                this.whatsNewTab = whatsNewTab;
                this.tidalRisingTab = tidalRisingTab;
                this.genreTab = genreTab;
                this.localAlbums = localAlbums;
                this.localPlaylists = localPlaylists;
                this.localTracks = localTracks;
                this.myTidalTab = myTidalTab;
            }
            
            /// <summary>
            /// A null delegate throws only when its property is read, not at construction.
            /// </summary>
            public string ArtistTab => artistTab();
            public string AlbumTab => albumTab();
            public string PlaylistTab => playlistTab();
            public string TrackTab => trackTab();
            /// <summary>
            /// The Favourite properties are backed by the my delegates.
            /// </summary>
            public string FavouriteArtists => myArtists();
            public string FavouriteAlbums => myAlbums();
            public string FavouritePlaylists => myPlaylists();
            public string FavouriteTracks => myTracks();
            public string UserPlaylists => userPlaylists();
            public string NewAlbums => newAlbums();
            public string NewPlaylists => newPlaylists();
            public string NewTracks => newTracks();
            public string RecommendedAlbums => recommendedAlbums();
            public string RecommendedPlaylists => recommendedPlaylists();
            public string RecommendedTracks => recommendedTracks();
            public string TopAlbums => topAlbums();
            public string TopTracks => topTracks();
            public string ExclusivePlaylists => exclusivePlaylists();
            public string WhatsNewTab => whatsNewTab();
            public string TidalRisingTab => tidalRisingTab();
            public string GenreTab => genreTab();
            public string LocalAlbums => localAlbums();
            public string LocalPlaylists => localPlaylists();
            public string LocalTracks => localTracks();
            public string MyTidalTab => myTidalTab();
        }
    }
}
