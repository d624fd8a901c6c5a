using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Qobuz;
using Internet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppTests.Qobuz
{
    public class QobuzClientTests : IDisposable
    {
        /// <summary>
        /// App id sent on every login request, both by PasswordAuthenticator and by the sessions
        /// Client builds.
        /// </summary>
        private const string kAppId = "test-app";
        private readonly InternetServer iServer = new InternetServer();

        public void Dispose()
        {
            iServer.Dispose();
        }

        private string BaseUri => iServer.Url("www.qobuz.com") + "api.json/0.2/";

        private RestApi Api()
        {
            // Each call returns a new RestApi with its own HttpClient; Login disposes the one it
            // makes.
            return new RestApi(BaseUri, new ohLog.Log(), "Qobuz", new HttpClient());
        }

        /// <summary>
        /// Logs in with user name and password, as the service's authenticator does when the
        /// session asks it to.
        /// </summary>
        private sealed class PasswordAuthenticator : IStreamingServiceAuthenticator<QobuzCredentials>
        {
            private readonly QobuzClientTests iTests;
            private readonly string iPassword;

            public PasswordAuthenticator(QobuzClientTests aTests, string aPassword)
            {
                iTests = aTests;
                iPassword = aPassword;
            }

            /// <summary>
            /// Sends a GET to user/login with the fixed user name, the stored password and the app
            /// id, and copies user_auth_token from the JSON reply into authenticated credentials. A
            /// refused password surfaces as whatever Execute throws, which WrongPasswordIsReported
            /// expects to be a RestAuthenticationError.
            /// </summary>
            public async Task<QobuzCredentials> Login(CancellationToken aCancellationToken)
            {
                using (var api = iTests.Api())
                {
                    var request = RestRequest.Get().WithUrl("user/login").AddQueryString("username", "qobuzfan").AddQueryString("password", iPassword).AddQueryString("app_id", kAppId);
                    var reply = await api.Execute<JObject>(request, aCancellationToken);
                    return new QobuzCredentials { IsAuthenticated = true, UserAuthToken = (string)reply.Data["user_auth_token"] };
                }
            }

            /// <summary>
            /// Does nothing, so no test here checks what the session does on sign-out.
            /// </summary>
            public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A null aCredentials becomes empty credentials, which the catalogue tests use to read
        /// without logging in. aPassword is what the authenticator uses if the session asks it to
        /// log in.
        /// </summary>
        private QobuzClient Client(QobuzCredentials aCredentials, string aPassword = "hires24")
        {
            return new QobuzClient(new QobuzSession(Api(), kAppId, aCredentials ?? new QobuzCredentials(), new PasswordAuthenticator(this, aPassword)));
        }

        private QobuzClient SignedInClient()
        {
            // Blocks on a real login so the client starts with a token the server issued rather
            // than an expired one.
            return Client(new PasswordAuthenticator(this, "hires24").Login(CancellationToken.None).Result);
        }

        private static string[] Read<T>(ISnapshot<T> aSnapshot, Func<T, string> aTitle)
        {
            // Blocks on ReadChunked, which reads the whole snapshot 50 items at a time, then maps
            // each item through aTitle in snapshot order.
            return aSnapshot.ReadChunked(50, CancellationToken.None).Result.Select(aTitle).ToArray();
        }

        [Fact]
        public async Task FeaturedAlbumsAreListed()
        {
            using (var client = Client(null))
            {
                // Runs with empty credentials, so the featured list is read without any login.
                var albums = await client.GetFeaturedAlbums("new-releases", CancellationToken.None);

                Assert.Equal(new[] { "Northern Lights by Aurora Quartet", "Lanes by Nova Lane" }, Read(albums, a => a.Title + " by " + a.ArtistName));
            }
        }

        [Fact]
        public async Task AlbumTracksAreListedAndPaged()
        {
            using (var client = Client(null))
            {
                var tracks = await client.GetAlbumTracks("al-3001", CancellationToken.None);
                var page = new TaskCompletionSource<string[]>();
                // Reads from index 1 for 2 items through the callback form; with three tracks this
                // gives the second and third, Aurora II and Aurora III. The error callback fails
                // the awaited task instead of leaving it pending, and the last callback is left
                // empty.
                tracks.Read(1, 2, CancellationToken.None, f => page.SetResult(f.Data.Select(t => t.Title).ToArray()), e => page.SetException(e), () => { });

                Assert.Equal(new[] { "1 Aurora I 312 Northern Lights", "2 Aurora II 287 Northern Lights", "3 Aurora III 401 Northern Lights" },
                    Read(tracks, t => t.TrackNumber + " " + t.Title + " " + t.Duration + " " + t.AlbumName));
                Assert.Equal(new[] { "Aurora II", "Aurora III" }, await page.Task);
            }
        }

        [Fact]
        public async Task SearchFindsAlbumsArtistsAndTracks()
        {
            using (var client = Client(null))
            {
                Assert.Equal(new[] { "Blue Harbour" }, Read(await client.SearchAlbums("harbour", CancellationToken.None), a => a.Title));
                // The upper-case query still finds Miles Harbour, so artist matching does not
                // depend on case.
                Assert.Equal(new[] { "Miles Harbour" }, Read(await client.SearchArtists("HARBOUR", CancellationToken.None), a => a.Name));
                Assert.Equal(new[] { "Harbour Lights", "Low Tide", "Harbour Song" }, Read(await client.SearchTracks("harbour", CancellationToken.None), t => t.Title));
            }
        }

        [Fact]
        public async Task SessionLogsInAgainWhenItsTokenIsRefused()
        {
            // Both clients start with the same refused token; the add can only succeed if the
            // session logs in again through PasswordAuthenticator.
            using (var adding = Client(new QobuzCredentials { IsAuthenticated = true, UserAuthToken = "expired" }))
            using (var listing = Client(new QobuzCredentials { IsAuthenticated = true, UserAuthToken = "expired" }))
            {
                Assert.True(await adding.AddUserFavouriteAlbum("al-3003", CancellationToken.None));
                // The second client sees the album the first one added, so favourites are held per
                // user on the server, not per client.
                var favourites = await listing.GetUserFavouriteAlbums(null, CancellationToken.None);

                Assert.Equal(new[] { "Northern Lights", "Lanes" }, Read(favourites, a => a.Title));
            }
        }

        [Fact]
        public async Task WrongPasswordIsReported()
        {
            var credentials = new QobuzCredentials { IsAuthenticated = true, UserAuthToken = "expired" };
            using (var client = Client(credentials, "wrong"))
            {
                // The token is refused and the re-login uses the wrong password. ThrowsAnyAsync
                // accepts any exception type, and GetBaseException digs the
                // RestAuthenticationError out of any wrapping.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => client.GetUserFavouriteAlbums(null, CancellationToken.None));

                Assert.IsType<RestAuthenticationError>(error.GetBaseException());
            }
        }

        [Fact]
        public async Task FavouriteIsAddedAndRemoved()
        {
            using (var client = SignedInClient())
            {
                // al-3001 is Northern Lights, whose tracks are listed above, and the user starts
                // with it as a favourite. Adding al-3003 appends Lanes, and removing al-3001 then
                // leaves Lanes alone.
                Assert.True(await client.AddUserFavouriteAlbum("al-3003", CancellationToken.None));
                Assert.Equal(new[] { "Northern Lights", "Lanes" }, Read(await client.GetUserFavouriteAlbums(null, CancellationToken.None), a => a.Title));

                Assert.True(await client.DeleteUserFavouriteAlbum("al-3001", CancellationToken.None));
                Assert.Equal(new[] { "Lanes" }, Read(await client.GetUserFavouriteAlbums(null, CancellationToken.None), a => a.Title));
            }
        }

        [Fact]
        public async Task PlaylistIsCreatedAndFilled()
        {
            using (var client = SignedInClient())
            {
                var playlist = await client.CreatePlaylist("Road Trip", CancellationToken.None);
                // The new playlist's Id goes to AddTracksToPlaylist as returned, but to
                // GetPlaylistTracks as a string.
                Assert.True(await client.AddTracksToPlaylist(playlist.Id, new[] { "30021", "30031" }, CancellationToken.None));

                // The existing My Mix keeps its 1 track, and Road Trip lists the 2 tracks just
                // added, 30021 Harbour Lights and 30031 Night Lane, in the order given.
                Assert.Equal(new[] { "My Mix 1", "Road Trip 2" }, Read(await client.GetUserPlaylists(null, CancellationToken.None), p => p.Name + " " + p.NumberOfTracks));
                Assert.Equal(new[] { "Harbour Lights", "Night Lane" }, Read(await client.GetPlaylistTracks(playlist.Id.ToString(), CancellationToken.None), t => t.Title));
            }
        }
    }
}
