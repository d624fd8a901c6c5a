/*
 * Drives the Qobuz media endpoint as the app wires it, with HTTP made through iHttp, whose
 * handlers come from a local InternetServer. PlayerCredentials is given PlayerLogin and the app
 * id; the tests call Set and Login on it before CreateEndpoint. CreateEndpoint reads the app id
 * back out of the stored credentials to build the session options, then creates the endpoint
 * through QobuzMediaEndpointFactory. Endpoint, session and favourite work is done with iThread,
 * and sessions are disposed on it. The titles the asserts expect come from the Localisation class
 * at the end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Qobuz;
using CyreTro.Qobuz.MediaEndpoint;
using Internet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppTests.Qobuz
{
    /// <summary>
    /// Qobuz as the app joins it: the user's details are verified with Qobuz, handed to the player,
    /// and the endpoint factory signs in through the player's credentials service.
    /// </summary>
    public class QobuzMediaEndpointTests : IDisposable
    {
        private const string kAppId = "test-app";
        private readonly InternetServer iServer = new InternetServer();
        /// <summary>
        /// Thread the endpoint and its sessions work on. Its error handler drops every exception,
        /// so a failure there shows up only as a wrong or missing result.
        /// </summary>
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly ohLog.ILog iLog = new ohLog.Log();
        /// <summary>
        /// Shared tag registry. FetchTabs reports each tab with a tag id that is looked up here,
        /// and fields of the returned data are read through its Container and Audio tags.
        /// </summary>
        private readonly TagManager iTagManager = new TagManager();
        private readonly HttpClientFactory iHttp;
        private readonly PlayerCredentials iPlayer;

        public QobuzMediaEndpointTests()
        {
            // The verifier and every RestApi take their clients from this factory, so all their
            // requests go through handlers built from iServer.
            iHttp = new HttpClientFactory(new InternetMessageHandlerFactory(iServer));
            // The player logs in with its own app id and reports it as the service's data.
            iPlayer = new PlayerCredentials(iThread, PlayerLogin, aToken => kAppId);
        }

        public void Dispose()
        {
            iThread.Dispose();
            iServer.Dispose();
        }

        /// <summary>
        /// Login routine handed to PlayerCredentials. It fetches user_auth_token from user/login
        /// for the given user name and password, with the app id, and disposes its RestApi
        /// afterwards.
        /// </summary>
        private async Task<string> PlayerLogin(string aUsername, string aPassword)
        {
            using (var api = Api())
            {
                var request = RestRequest.Get().WithUrl("user/login").AddQueryString("username", aUsername).AddQueryString("password", aPassword).AddQueryString("app_id", kAppId);
                return (string)(await api.Execute<JObject>(request, CancellationToken.None)).Data["user_auth_token"];
            }
        }

        private RestApi Api()
        {
            // Uses the service's default base URI, not the server's URL; iHttp's handlers are what
            // carry the requests to the test server.
            return new RestApi(QobuzSessionOptions.kDefaultBaseUri, iLog, "Qobuz", iHttp.CreateClient());
        }

        private IProxyMediaEndpoint CreateEndpoint()
        {
            // As the Qobuz service builds it once the player reports its credentials.
            var api = Api();
            // The player must already hold logged-in password credentials for this cast to work;
            // their Data is the app id reported by the constructor's lambda.
            var options = new QobuzSessionOptions(((IPasswordCredentials)iPlayer.Credentials.Value).Data);
            var factory = new QobuzMediaEndpointFactory(new QobuzCredentialsServiceAuthenticator(iThread, api, iPlayer), iTagManager, iThread, aLocale => new Localisation(), iLog, api, options);
            // Creation goes through SessionQueries.Created. Before the player has signed in, this
            // throws an AggregateException naming invalid credentials, as the last test checks.
            return SessionQueries.Created(factory.Create);
        }

        private static string Title(IMediaDatum aDatum, ITag aTag)
        {
            // Null when the datum has no value for the tag, so a missing field fails the assert
            // instead of throwing.
            return aDatum[aTag]?.Value;
        }

        [Fact]
        public async Task SignedInUserBrowsesMyQobuzIntoAnAlbum()
        {
            using (var verifier = new QobuzCredentialsVerifier(iHttp, kAppId, iLog))
            {
                // The user's details are checked with Qobuz first, then stored in the player and
                // logged in, which CreateEndpoint needs.
                Assert.True(await verifier.Verify("qobuzfan", "hires24"));
            }
            await iPlayer.Set("qobuzfan", "hires24");
            await iPlayer.Login();

            using (var endpoint = CreateEndpoint())
            {
                string[] tabs = null;
                // The tabs are read as soon as FetchTabs returns, so the test relies on the
                // callback having run by then.
                endpoint.FetchTabs(t => tabs = t.ToArray(), new[] { "en" });
                // Each tab string starts with its name and a comma; only that prefix is compared,
                // because the text after the comma is a tag id.
                Assert.Equal(new[] { "Discover,", "Purchased,", "My Qobuz," }, tabs.Select(t => t.Substring(0, t.IndexOf(',') + 1)));
                // My Qobuz is the third tab; the number after its first comma is parsed and looked
                // up as the tag whose contents are listed.
                var myQobuz = iTagManager[uint.Parse(tabs[2].Split(',')[1])];

                var session = endpoint.Session(iThread);
                // Query runs the List call on iThread, and Read takes a range; here it asks for up
                // to ten and gets the four lists.
                var lists = session.Query(iThread, done => session.List(myQobuz, done)).Read(0, 10);
                Assert.Equal(new[] { "Favourite albums", "Favourite artists", "Favourite tracks", "My playlists" }, lists.Select(d => Title(d, iTagManager.Container.Title)));

                var albums = session.Query(iThread, done => session.Browse(lists[0], done));
                // The favourite albums list holds exactly one album, Northern Lights by Aurora
                // Quartet.
                Assert.Equal(1u, albums.Total);
                var album = albums.Read(0, 1).Single();
                Assert.Equal("Northern Lights", Title(album, iTagManager.Audio.AlbumTitle));
                Assert.Equal("Aurora Quartet", Title(album, iTagManager.Audio.Artist));

                // Reading from index 1 for 2 skips the first track, which leaves Aurora II and
                // Aurora III.
                var tracks = session.Query(iThread, done => session.Browse(album, done)).Read(1, 2);
                Assert.Equal(new[] { "Aurora II", "Aurora III" }, tracks.Select(d => Title(d, iTagManager.Audio.Title)));
                // Aurora II's URI carries its track id, 30012.
                Assert.Equal("qobuz://track?trackId=30012", Title(tracks[0], iTagManager.Audio.Uri));
                // The session is disposed on iThread, like every other session call here.
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public async Task WrongPasswordIsNotVerified()
        {
            using (var verifier = new QobuzCredentialsVerifier(iHttp, kAppId, iLog))
            {
                Assert.False(await verifier.Verify("qobuzfan", "wrong"));
            }
        }

        // Albums, artists and tracks are favourited and unfavourited, and read back from the
        // service; the lists themselves are not favouritable.
        [Fact]
        public async Task FavouritesOfEachKindAreToggledAndReadBack()
        {
            await iPlayer.Set("qobuzfan", "hires24");
            await iPlayer.Login();
            using (var endpoint = CreateEndpoint())
            {
                var favourites = (IMediaEndpointFavourites)endpoint;
                // Runs IsFavourited on iThread and returns the value it set there, so every check
                // reads the endpoint's state from the endpoint's own thread.
                Func<IMediaDatum, bool> favourited = d => { var f = false; iThread.Execute(() => f = favourites.IsFavourited(d)); return f; };
                string[] tabs = null;
                endpoint.FetchTabs(t => tabs = t.ToArray(), new[] { "en" });
                var session = endpoint.Session(iThread);
                var lists = session.Query(iThread, done => session.List(iTagManager[uint.Parse(tabs[2].Split(',')[1])], done)).Read(0, 4);
                var album = session.Query(iThread, done => session.Browse(lists[0], done)).Read(0, 1).Single();
                var artist = session.Query(iThread, done => session.Browse(lists[1], done)).Read(0, 1).Single();
                // Aurora II, the second track of the favourite album.
                var track = session.Query(iThread, done => session.Browse(album, done)).Read(1, 1).Single();
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // The album may not show as favourited at first, so the test polls every 20 ms for
                // up to 10 seconds. If the deadline passes, the assert below reports whatever
                // state was reached.
                while (!favourited(album) && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(20);
                }
                // Before any change, the album and artist are favourites and the track is not; the
                // favourite albums list itself cannot be favourited.
                Assert.Equal(new[] { true, true, false }, new[] { album, artist, track }.Select(favourited));
                Assert.False(favourites.CanFavourite(lists[0]));

                // The flag given with each datum is the state asserted afterwards: the album and
                // artist are turned off and the track is turned on.
                foreach (var change in new[] { Tuple.Create(album, false), Tuple.Create(artist, false), Tuple.Create(track, true) })
                {
                    // RunContinuationsAsynchronously keeps the rest of the test from running
                    // inline on iThread when the callback completes the task there.
                    var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    iThread.Execute(() => favourites.ToggleFavourited(change.Item1, change.Item2, () => done.SetResult(true)));
                    await done.Task;
                }
                Assert.Equal(new[] { false, false, true }, new[] { album, artist, track }.Select(favourited));
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public void EndpointIsNotCreatedBeforeThePlayerHasSignedIn()
        {
            // Nothing has been set on the player yet, so creating the endpoint fails; the message
            // is checked on the innermost exception.
            var error = Assert.Throws<AggregateException>(() => CreateEndpoint());
            Assert.Contains("invalid credentials", error.GetBaseException().Message);
        }

        /// <summary>
        /// Fixed English strings; the tab names and list titles the asserts expect, such as My
        /// Qobuz and Favourite albums, come from here.
        /// </summary>
        private sealed class Localisation : ILocalisation
        {
            public string ArtistTab => "Artists";
            public string AlbumTab => "Albums";
            public string PlaylistTab => "Playlists";
            public string TrackTab => "Tracks";
            public string FavouriteArtists => "Favourite artists";
            public string FavouriteAlbums => "Favourite albums";
            public string FavouritePlaylists => "Favourite playlists";
            public string FavouriteTracks => "Favourite tracks";
            public string PurchasedAlbums => "Purchased albums";
            public string PurchasedTracks => "Purchased tracks";
            public string UserPlaylists => "My playlists";
            public string DiscoverTab => "Discover";
            public string PurchasedTab => "Purchased";
            public string MyQobuzTab => "My Qobuz";
            public string NewReleases => "New releases";
            public string QobuzPlaylists => "Qobuz playlists";
            public string MostStreamed => "Most streamed";
            public string BestSellers => "Best sellers";
            public string QobuzPicks => "Qobuz picks";
            public string PressAwards => "Press awards";
        }
    }
}
