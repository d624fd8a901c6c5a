/*
 * Builds the Qobuz streaming-service entry, which logs in with a username and password. Create
 * fills UsernamePasswordBackedStreamingServiceConstructionParams with three functions: a
 * credentials-verifier factory, a masking function for stored credential data, and an endpoint
 * factory. It then hands them to UsernamePasswordBackedStreamingService, which requires a playlist
 * source. When the service invokes the endpoint factory, CreateEndpoint reads session options from
 * the credential data and builds one RestApi. That RestApi is shared by the authenticator and the
 * media endpoint factory, and the media endpoint factory reports its result through the supplied
 * callbacks. The nested Localisation class adapts a set of text functions to ILocalisation.
 */
using System;
using System.Threading;

using ohLog;

using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Qobuz;
using CyreTro.Qobuz.MediaEndpoint;
using CyreTro.MediaEndpoint.Support;
using StreamingService.OAuth;

namespace StreamingService
{
    /// <summary>
    /// Factory for the Qobuz entry. It logs in directly with username and password and does not go
    /// through Ralvivel.
    /// </summary>
    public static class StreamingServiceQobuz
    {
        public const string kSupportedFirmware = "Davaar 29";
        public const string kServiceId = "qobuz.com";
        public const string kServiceName = "Qobuz";

        /// <summary>
        /// This value is passed unchanged to QobuzCredentialsVerifier when verifying credentials.
        /// </summary>
        private const string kQobuzAppId = "YOUR_QOBUZ_APP_ID";
        private const string kVerificationApi = "user/login";

        /// <summary>
        /// Each property calls its function on every read, so text is fetched when it is used, not
        /// fixed when the object is built.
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
            private readonly Func<string> purchasedAlbums;
            private readonly Func<string> purchasedTracks;
            private readonly Func<string> userPlaylists;
            private readonly Func<string> discoverTab;
            private readonly Func<string> newReleases;
            private readonly Func<string> qobuzPlaylists;
            private readonly Func<string> mostStreamed;
            private readonly Func<string> bestSellers;
            private readonly Func<string> qobuzPicks;
            private readonly Func<string> pressAwards;
            private readonly Func<string> purchasedTab;
            private readonly Func<string> myQobuzTab;

            /// <summary>
            /// All twenty parameters are Func&lt;string&gt;, so passing them in the wrong order
            /// still compiles but attaches text to the wrong labels. Match each argument to the
            /// field of the same name.
            /// </summary>
            public Localisation(Func<string> artistTab, Func<string> albumTab, Func<string> playlistTab, Func<string> trackTab, Func<string> myArtists, Func<string> myAlbums, Func<string> myPlaylists, Func<string> myTracks, Func<string> purchasedAlbums, Func<string> purchasedTracks, Func<string> userPlaylists, Func<string> discoverTab, Func<string> newReleases, Func<string> qobuzPlaylists, Func<string> mostStreamed, Func<string> bestSellers, Func<string> qobuzPicks, Func<string> pressAwards, Func<string> purchasedTab, Func<string> myQobuzTab)
            {
                this.artistTab = artistTab;
                this.albumTab = albumTab;
                this.playlistTab = playlistTab;
                this.trackTab = trackTab;
                this.myArtists = myArtists;
                this.myAlbums = myAlbums;
                this.myPlaylists = myPlaylists;
                this.myTracks = myTracks;
                this.purchasedAlbums = purchasedAlbums;
                this.purchasedTracks = purchasedTracks;
                this.userPlaylists = userPlaylists;
                this.discoverTab = discoverTab;
                this.newReleases = newReleases;
                this.qobuzPlaylists = qobuzPlaylists;
                this.mostStreamed = mostStreamed;
                this.bestSellers = bestSellers;
                this.qobuzPicks = qobuzPicks;
                this.pressAwards = pressAwards;
                this.purchasedTab = purchasedTab;
                this.myQobuzTab = myQobuzTab;
            }

            public string ArtistTab => artistTab();
            public string AlbumTab => albumTab();
            public string PlaylistTab => playlistTab();
            public string TrackTab => trackTab();
            /// <summary>
            /// The my* functions back the Favourite* properties; for example, myArtists supplies
            /// FavouriteArtists.
            /// </summary>
            public string FavouriteArtists => myArtists();
            public string FavouriteAlbums => myAlbums();
            public string FavouritePlaylists => myPlaylists();
            public string FavouriteTracks => myTracks();
            public string PurchasedAlbums => purchasedAlbums();
            public string PurchasedTracks => purchasedTracks();
            public string UserPlaylists => userPlaylists();
            public string DiscoverTab => discoverTab();
            public string PurchasedTab => purchasedTab();
            public string MyQobuzTab => myQobuzTab();
            public string NewReleases => newReleases();
            public string QobuzPlaylists => qobuzPlaylists();
            public string MostStreamed => mostStreamed();
            public string BestSellers => bestSellers();
            public string QobuzPicks => qobuzPicks();
            public string PressAwards => pressAwards();
        }

        public static IOwnedStreamingService Create(ILog log, IWatchableThread thread, IOAuthFactory oauthFactory,
                                        IHttpClientFactory httpClientFactory, bool verboseHttpLogging,
                                        Func<string[], ILocalisation> qobuzLocalisation, IObservable<IStandardRoom> observableRoom, ILocalisedTextProvider textProvider = null)
        {
            // The status strings fall back to English when textProvider is null.
            var desc = new UsernamePasswordBackedStreamingServiceConstructionParams(kServiceId, new DefaultStreamingServiceStatusLocalisation(textProvider))
            {
                CredentialsVerifierFactory  = () => CreateCredentialsVerifier(log, httpClientFactory),
                DSCredentialDataObfuscator  = ObfuscateDSCredentialData,
                EndpointFactory             = (c, s, ct, sc, fc) => CreateEndpoint(log, thread, httpClientFactory, qobuzLocalisation, verboseHttpLogging, c, s, ct, sc, fc),
            };
            // PlaylistSourceRequired and observableRoom go to the service itself, not through the
            // construction params.
            return new UsernamePasswordBackedStreamingService(log, observableRoom, SourceSelectionPolicies.PlaylistSourceRequired, desc);

        }

        /// <summary>
        /// A new verifier is built each time the factory delegate is called. Each one uses the
        /// shared HTTP client factory and the fixed app id.
        /// </summary>
        private static ICredentialsVerifier CreateCredentialsVerifier(ILog log, IHttpClientFactory httpClientFactory)
        {
            return new QobuzCredentialsVerifier(httpClientFactory, kQobuzAppId, log);
        }

        private static void CreateEndpoint(ILog log, IWatchableThread thread, IHttpClientFactory httpClientFactory, Func<string[], ILocalisation> localisation,
                                                bool verboseHttpLogging, IPasswordCredentials credentials, ICredentialsServiceSubscription subscription,
                                                CancellationToken cancellationToken, Action<IProxyMediaEndpoint> successCallback, Action<Exception> failureCallback)
        {
            // The credential data supplies the session options, including the BaseUri that every
            // REST call below uses.
            QobuzSessionOptions sessionOptions = new QobuzSessionOptions(credentials.Data);

            // Each endpoint gets a fresh HTTP client from the factory. Request logging is switched
            // on only when verboseHttpLogging is true.
            var restApi = new RestApi(sessionOptions.BaseUri, log, kServiceName, httpClientFactory.CreateClient()) { LoggingEnabled = verboseHttpLogging };
            // The authenticator and the media endpoint factory share this restApi instance, so
            // both act on the same base URI and HTTP client.
            QobuzCredentialsServiceAuthenticator qobuzCredentialsAuthenticator =
                new QobuzCredentialsServiceAuthenticator(thread, restApi, subscription);
            QobuzMediaEndpointFactory mediaEndpointFactory =
                new QobuzMediaEndpointFactory(qobuzCredentialsAuthenticator, new TagManager(),
                    thread, localisation, log, restApi, sessionOptions);
            // The cancellation token and both callbacks are passed straight to the media endpoint
            // factory, which decides when and on which thread they run.
            mediaEndpointFactory.Create(cancellationToken, s => successCallback(s), f => failureCallback(f));
        }

        private static string ObfuscateDSCredentialData(string data)
        {
            // Any non-empty value becomes exactly eight asterisks, hiding both its content and its
            // length. For example, "abc" gives "********". Null and empty strings are returned
            // unchanged.
            return !string.IsNullOrEmpty(data) ? "********" : data;
        }
    }
}
