/*
 * Tests TIDAL sign-in and TidalClient against a local InternetServer. SignIn plays the browser: it
 * posts the user name and a password to a login page and keeps the redirect instead of following
 * it. Token turns that redirect's code into an OAuth token through TidalOAuthHandler, and
 * Credentials asks the sessions endpoint for the user id and country code to build
 * TidalCredentials. Client wraps those credentials in a TidalSession whose SignInAgain
 * authenticator repeats the whole web sign-in when the session asks. The helpers are internal and
 * static and take the server as an argument, so they do not depend on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App.HttpClients;
using CyreTro.Tidal;
using Internet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppTests.Tidal
{
    public class TidalClientTests : IDisposable
    {
        /// <summary>
        /// Account the test server signs in. SignIn always posts kUser, and only the password
        /// varies between calls.
        /// </summary>
        internal const string kUser = "tidalfan@example.com";
        internal const string kPassword = "masters24";
        /// <summary>
        /// Redirect URI given in the OAuth options. A successful sign-in redirects here with ?code=
        /// appended, and TryParseRedirectUrl is expected to accept only redirects to it.
        /// </summary>
        private const string kRedirect = "https://www.vendor.example/signin-oidc";
        private readonly InternetServer iServer = new InternetServer();

        public void Dispose()
        {
            iServer.Dispose();
        }

        internal static TidalOAuthHandler Handler(InternetServer aServer)
        {
            // Talks to the auth base URI over an HttpClient built from aServer. The options hold
            // the client id test-client, an empty second value, the scope r_usr+w_usr and
            // kRedirect.
            var api = new RestApi(TidalSessionOptions.kDefaultAuthBaseUri, new ohLog.Log(), "TIDAL", Http(aServer));
            return new TidalOAuthHandler(api, new TidalOAuthHandler.Options("test-client", "", "r_usr+w_usr", kRedirect));
        }

        internal static HttpClient Http(InternetServer aServer)
        {
            // The factory's handlers come from aServer, so requests to the service's default URIs
            // reach the test server.
            return new HttpClientFactory(new InternetMessageHandlerFactory(aServer)).CreateClient();
        }

        /// <summary>
        /// Signs in on a TIDAL page as the user's browser would; the redirect back to the app is
        /// read, not followed.
        /// </summary>
        internal static async Task<HttpResponseMessage> SignIn(InternetServer aServer, string aUrl, string aPassword)
        {
            // A plain HttpClient with redirects turned off, so a 302 to kRedirect comes back with
            // its Location header instead of being requested.
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var uri = new Uri(aUrl);
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = kUser, ["password"] = aPassword });
                // aServer.Url maps the page's URL to the test server's address, and the form
                // always names kUser.
                return await browser.PostAsync(aServer.Url(uri), form);
            }
        }

        /// <summary>
        /// Signs in through the web login; the redirect's code is exchanged for the user's token.
        /// </summary>
        internal static async Task<OAuthToken> Token(InternetServer aServer)
        {
            var handler = Handler(aServer);
            var redirect = await SignIn(aServer, handler.GetLoginUrl(), kPassword);
            // The code is parsed from the redirect's Location and exchanged by the same handler
            // that produced the login URL.
            Assert.True(handler.TryParseRedirectUrl(redirect.Headers.Location, out var code));
            return await handler.GetInitialToken(code, CancellationToken.None);
        }

        /// <summary>
        /// Signs in through the web login and looks the session up, as the app's authenticator does.
        /// </summary>
        internal static async Task<TidalCredentials> Credentials(InternetServer aServer)
        {
            var token = await Token(aServer);
            using (var api = Api(aServer))
            {
                // Sends the bearer token from the web login; the reply supplies userId and
                // countryCode.
                var session = await api.Execute<JObject>(RestRequest.Get().WithUrl("sessions").AddHeader("Authorization", "Bearer " + token.AccessToken), CancellationToken.None);
                return new TidalCredentials { IsAuthenticated = true, UserId = (string)session.Data["userId"], CountryCode = (string)session.Data["countryCode"], AccessToken = token.AccessToken, TokenType = ETidalCredentialType.OAuth };
            }
        }

        private static RestApi Api(InternetServer aServer)
        {
            return new RestApi(TidalSessionOptions.kDefaultBaseUri, new ohLog.Log(), "TIDAL", Http(aServer));
        }

        /// <summary>
        /// Logs in again by signing in once more, as the app's authenticator would with a fresh
        /// token.
        /// </summary>
        private sealed class SignInAgain : IStreamingServiceAuthenticator<TidalCredentials>
        {
            private readonly InternetServer iServer;

            public SignInAgain(InternetServer aServer)
            {
                iServer = aServer;
            }

            public Task<TidalCredentials> Login(CancellationToken aCancellationToken)
            {
                // Each login runs the full web sign-in again and returns fresh credentials.
                return Credentials(iServer);
            }

            public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        private TidalClient Client(TidalCredentials aCredentials)
        {
            // A new GUID string for each client, so no two clients share that value.
            var options = new TidalSessionOptions(ETidalApi.V1, Guid.NewGuid().ToString(), "token");
            return new TidalClient(new TidalSession(Api(iServer), aCredentials, new SignInAgain(iServer)), options);
        }

        private static TResult[] Read<T, TResult>(ISnapshot<T> aSnapshot, Func<T, TResult> aSelect)
        {
            // Reads the whole snapshot 50 items at a time and projects each item, keeping the
            // snapshot's order.
            return aSnapshot.ReadChunked(50, CancellationToken.None).Result.Select(aSelect).ToArray();
        }

        [Fact]
        public async Task WebLoginGivesTheUsersName()
        {
            var handler = Handler(iServer);
            var page = await SignIn(iServer, handler.GetLoginUrl(), kPassword);

            // The right password yields a 302 whose Location is kRedirect carrying a code.
            Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
            Assert.StartsWith(kRedirect + "?code=", page.Headers.Location.AbsoluteUri);
            Assert.True(handler.TryParseRedirectUrl(page.Headers.Location, out var code));
            var token = await handler.GetInitialToken(code, CancellationToken.None);
            Assert.Equal(kUser, await handler.GetUsernameForToken(token.AccessToken, CancellationToken.None));
            // The first token and the one fetched with its refresh token both resolve to kUser.
            var refreshed = await handler.FetchAccessToken(token.RefreshToken, CancellationToken.None);
            Assert.Equal(kUser, await handler.GetUsernameForToken(refreshed.AccessToken, CancellationToken.None));
        }

        [Fact]
        public async Task CodeIsRefusedWithoutItsLoginUrlOrWithAWrongPassword()
        {
            var handler = Handler(iServer);
            var url = handler.GetLoginUrl();
            // A wrong password gets a 401 and no redirect.
            Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn(iServer, url, "wrong")).StatusCode);
            // A code on a redirect to another host is not accepted.
            Assert.False(handler.TryParseRedirectUrl(new Uri("https://elsewhere.example/?code=1"), out _));

            Assert.True(handler.TryParseRedirectUrl((await SignIn(iServer, url, kPassword)).Headers.Location, out var code));
            // The handler issues a second login URL after the good sign-in; exchanging the earlier
            // code then fails with invalid_grant.
            handler.GetLoginUrl();
            var error = await Assert.ThrowsAsync<OAuthResponseError>(() => handler.GetInitialToken(code, CancellationToken.None));
            Assert.Equal("invalid_grant", error.Error);
        }

        [Fact]
        public async Task DeviceCodeLoginIsPolledToAToken()
        {
            var handler = Handler(iServer);
            var flow = await handler.BeginLimitedInputFlow(CancellationToken.None);
            // The poller checks the device code at the interval given. After 200 ms, with nobody
            // signed in yet, the poll has not finished.
            using (var poller = new LifPoller(handler, 50))
            {
                var polling = poller.Poll(flow.DeviceCode);
                await Task.Delay(200);
                Assert.False(polling.IsCompleted);

                // Signing in at the verification URL answers 200 rather than a redirect; the poll
                // must then yield a token within 10 seconds.
                Assert.Equal(HttpStatusCode.OK, (await SignIn(iServer, flow.VerificationUrl, kPassword)).StatusCode);
                var token = await polling.WaitAsync(TimeSpan.FromSeconds(10));

                Assert.Equal(kUser, await handler.GetUsernameForToken(token.AccessToken, CancellationToken.None));
            }
        }

        [Fact]
        public async Task BrowseRootsAndTheirListsAreRead()
        {
            using (var client = Client(await Credentials(iServer)))
            {
                var roots = Read(await client.GetBrowseRoots("featured", CancellationToken.None), r => r);

                // There are two featured roots: New offers albums, playlists and tracks, while
                // Staff Picks offers only albums.
                Assert.Equal(new[] { "featured New True True True", "featured Staff Picks True False False" }, roots.Select(r => $"{r.RootType} {r.Name} {r.HasAlbums} {r.HasPlaylists} {r.HasTracks}"));
                // Medium resolution maps to the 320x320 image under the root's artwork path.
                Assert.Equal("https://resources.tidal.com/images/f0/new/320x320.jpg", roots[0].ArtworkUri(EArtworkResolution.medium));
                Assert.Equal(new[] { "Drift Remixed by Coral Drift", "Velvet Hours by Juno Vale" }, Read(await client.BrowseAlbums(roots[0], CancellationToken.None), a => a.Title + " by " + a.Artist.Name));
                // Playlists are browsed by root type and the name new rather than by the root
                // object; Ocean Calm has 3 tracks.
                Assert.Equal(new[] { "Ocean Calm 3" }, Read(await client.BrowsePlaylists("featured", "new", CancellationToken.None), p => p.Title + " " + p.NumberOfTracks));
            }
        }

        [Fact]
        public async Task AlbumTracksAreListedByDiscAndPaged()
        {
            using (var client = Client(await Credentials(iServer)))
            {
                // Album 7103 spans two discs with one track each, shown as disc.track.
                Assert.Equal(new[] { "1.1 Quayside Swing", "2.1 Lighthouse Blues" }, Read(await client.GetAlbumTracks(7103, CancellationToken.None), t => $"{t.VolumeNumber}.{t.TrackNumber} {t.Title}"));

                var tracks = await client.GetAlbumTracks(7101, CancellationToken.None);
                var page = new TaskCompletionSource<string[]>();
                // Reading from index 1 for 2 skips the first of the album's three tracks; the
                // playlist test shows 7101 has exactly three.
                tracks.Read(1, 2, CancellationToken.None, f => page.SetResult(f.Data.Select(t => t.Title).ToArray()), e => page.SetException(e), () => { });
                Assert.Equal(new[] { "Undertow", "Slack Tide" }, await page.Task);
            }
        }

        [Fact]
        public async Task SearchFindsTracksAlbumsAndArtists()
        {
            using (var client = Client(await Credentials(iServer)))
            {
                Assert.Equal(new[] { "Slack Tide", "Midnight Tide" }, Read(await client.SearchTracks("tide", CancellationToken.None), t => t.Title));
                Assert.Equal(new[] { "Tidelines", "Drift Remixed" }, Read(await client.SearchAlbums("drift", CancellationToken.None), a => a.Title));
                // The upper-case query still matches, so artist search does not depend on case.
                Assert.Equal(new[] { "Brass Harbour" }, Read(await client.SearchArtists("HARBOUR", CancellationToken.None), a => a.Name));
            }
        }

        [Fact]
        public async Task FavouriteIsAddedAndRemoved()
        {
            using (var client = Client(await Credentials(iServer)))
            {
                // 7101 is Tidelines, and the user starts with it as a favourite. Adding 7103
                // appends Harbour Nights, and deleting 7101 leaves Harbour Nights, whose id is
                // then the only one GetUserFavourites lists, as a string.
                Assert.True(await client.AddUserFavouriteAlbum(7103, CancellationToken.None));
                Assert.Equal(new[] { "Tidelines", "Harbour Nights" }, Read(await client.GetUserFavouriteAlbums(CancellationToken.None), a => a.Title));

                Assert.True(await client.DeleteUserFavouriteAlbum(7101, CancellationToken.None));
                Assert.Equal(new[] { "Harbour Nights" }, Read(await client.GetUserFavouriteAlbums(CancellationToken.None), a => a.Title));
                Assert.Equal(new[] { "7103" }, (await client.GetUserFavourites(CancellationToken.None)).Albums);
            }
        }

        [Fact]
        public async Task PlaylistIsCreatedFilledAndEmptied()
        {
            using (var client = Client(await Credentials(iServer)))
            {
                var playlist = await client.CreateUserPlaylist("Road Trip", CancellationToken.None);
                var tracks = Read(await client.GetAlbumTracks(7101, CancellationToken.None), t => t);
                // Adds all three tracks of album 7101 in album order.
                Assert.True(await client.AddPlaylistTracks(playlist, tracks, CancellationToken.None));

                Assert.Equal(new[] { "Road Trip 3" }, Read(await client.GetUserPlaylists(CancellationToken.None), p => p.Title + " " + p.NumberOfTracks));
                var filled = await client.GetPlaylist(playlist.Uuid, CancellationToken.None);
                // The removal is given the playlist as fetched after filling, not the one returned
                // at creation. Index 0 for 2 drops the first two of the three tracks, which leaves
                // the third, Slack Tide.
                Assert.True(await client.RemovePlaylistTracks(filled, 0, 2, CancellationToken.None));
                Assert.Equal(new[] { "Slack Tide" }, Read(await client.GetPlaylistTracks(playlist.Uuid, CancellationToken.None), t => t.Title));
            }
        }

        [Fact]
        public async Task SessionSignsInAgainWhenItsTokenIsRefused()
        {
            var credentials = await Credentials(iServer);
            // The access token is overwritten so the server refuses it; both calls can only
            // succeed if the session signs in again through SignInAgain.
            credentials.AccessToken = "expired";
            using (var client = Client(credentials))
            {
                Assert.Equal("ACTIVE", (await client.GetSubscription(CancellationToken.None)).Status);
                Assert.Equal(new[] { "Brass Harbour" }, Read(await client.GetUserFavouriteArtists(CancellationToken.None), a => a.Name));
            }
        }
    }
}
