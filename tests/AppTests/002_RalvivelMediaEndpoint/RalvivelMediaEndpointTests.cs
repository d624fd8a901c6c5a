/*
 * Drives a RalvivelMediaEndpoint end to end over a RalvivelClient whose REST calls use HTTP
 * clients from iHttp, a factory built over iServer's message handlers. Each test builds a client
 * with Client, waits on its State, signs in where needed, wraps the client with Endpoint and opens
 * a session on iThread. Reads go through Query and ReadAll, with Root and Browse walking the
 * catalogue by container title. Favourite and playlist changes made through the endpoint are
 * checked by browsing from the root again, and each session is disposed on iThread before the
 * using blocks end.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using Internet;
using Ralvivel;
using Ralvivel.MediaEndpoint;
using Xunit;

namespace AppTests.RalvivelMediaEndpoint
{
    /// <summary>
    /// Deezer and internet radio through the catalogue service, as the streaming services build
    /// them: a RalvivelClient over the service's REST API, and a RalvivelMediaEndpoint over it.
    /// </summary>
    public class RalvivelMediaEndpointTests : IDisposable
    {
        private const string kUser = "listener@example.com";
        private readonly InternetServer iServer = new InternetServer();
        /// <summary>
        /// The handler passed in drops every exception; sessions are opened, queried and disposed
        /// on this thread.
        /// </summary>
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly ohLog.ILog iLog = new ohLog.Log();
        private readonly TagManager iTagManager = new TagManager();
        /// <summary>
        /// Assigned in the constructor because it is built from iServer, and a field initializer
        /// cannot read another instance field.
        /// </summary>
        private readonly HttpClientFactory iHttp;

        public RalvivelMediaEndpointTests()
        {
            iHttp = new HttpClientFactory(new InternetMessageHandlerFactory(iServer));
        }

        public void Dispose()
        {
            iThread.Dispose();
            iServer.Dispose();
        }

        /// <summary>
        /// Each call builds its own RestApi and asks iHttp for a new HttpClient. A null aEndpoint
        /// takes the constructor without an endpoint argument, as the Deezer tests do; the radio
        /// test passes one.
        /// </summary>
        private RalvivelClient Client(string aServiceId, string aEndpoint = null)
        {
            var api = new RalvivelRestApi(new RestApi("https://meta.ralvivel.io", iLog, "RALVIVEL", iHttp.CreateClient()), "kazoo",
                                         new RalvivelDeviceDescription("device-1", "Peldevio Kazoo", "4.0.1", new[] { "en" }), iLog);
            return aEndpoint == null ? new RalvivelClient(aServiceId, api, iLog) : new RalvivelClient(aServiceId, aEndpoint, api, iLog);
        }

        /// <summary>
        /// Blocks until State emits a value equal to aState; any other states emitted before it are
        /// skipped.
        /// </summary>
        private static void WaitFor(IRalvivelClient aClient, ERalvivelServiceState aState)
        {
            SessionQueries.Wait(aClient.State.FirstAsync(s => s == aState).ToTask());
        }

        /// <summary>
        /// The client must reach NoCredentials before Login is called, and the test fails at once
        /// if Login returns false. The caller disposes the returned client.
        /// </summary>
        private RalvivelClient SignedIn()
        {
            var client = Client("deezer");
            WaitFor(client, ERalvivelServiceState.NoCredentials);
            Assert.True(SessionQueries.Wait(client.Login(kUser, "harbour")));
            return client;
        }

        private Ralvivel.MediaEndpoint.RalvivelMediaEndpoint Endpoint(IRalvivelClient aClient)
        {
            return new Ralvivel.MediaEndpoint.RalvivelMediaEndpoint(iLog, "deezer.com", "Deezer", iThread, aClient, ERalvivelEndpointOptions.None);
        }

        /// <summary>
        /// Reads the whole snapshot, waiting for the pages still being fetched.
        /// </summary>
        private static IMediaDatum[] ReadAll(IWatchableSnapshot<IMediaDatum> aSnapshot)
        {
            // Read may call its callback several times as pages arrive, each time with the whole
            // range; a null entry is a slot whose page has not been fetched yet.
            var done = new TaskCompletionSource<IMediaDatum[]>();
            aSnapshot.Read(0, aSnapshot.Total, CancellationToken.None, f =>
            {
                var data = f.Data.ToArray();
                if (data.All(d => d != null))
                {
                    // Only the call with every slot filled completes the task, and TrySetResult
                    // makes any later call a no-op rather than an exception.
                    done.TrySetResult(data);
                }
            });
            return SessionQueries.Wait(done.Task);
        }

        private IMediaDatum[] Root(IMediaEndpointSession aSession)
        {
            // The root is listed by the Browse.Link tag; for a signed-out client this read throws,
            // as the wrong-password test shows.
            return ReadAll(aSession.Query(iThread, done => aSession.List(iTagManager.Browse.Link, done)));
        }

        private IMediaDatum[] Browse(IMediaEndpointSession aSession, IMediaDatum[] aList, ITag aTitleTag, string aTitle)
        {
            // Single throws unless exactly one item has this title, so titles browsed by must be
            // unique in aList; the null check skips items without the tag.
            var datum = aList.Single(d => d[aTitleTag]?.Value == aTitle);
            return ReadAll(aSession.Query(iThread, done => aSession.Browse(datum, done)));
        }

        private string[] Values(IMediaDatum[] aList, ITag aTag)
        {
            return aList.Select(d => d[aTag].Value).ToArray();
        }

        [Fact]
        public void SignedInDeviceListsRootPagesThroughAContainerAndSearches()
        {
            using (var client = SignedIn())
            using (var endpoint = Endpoint(client))
            {
                Assert.Equal(kUser, SessionQueries.Wait(client.CurrentUsername.FirstAsync().ToTask()));
                var session = endpoint.Session(iThread);
                var root = Root(session);
                Assert.Equal(new[] { "Flow", "Charts", "New releases", "Favourites", "My playlists" }, Values(root, iTagManager.Container.Title));

                // Seven tracks, three a page: the first page comes with the container, the rest by range.
                var chartsDatum = root[1];
                // Kept as a snapshot rather than read whole, so Total and a single page can be
                // checked first.
                var charts = session.Query(iThread, done => session.Browse(chartsDatum, done));
                Assert.Equal(7u, charts.Total);
                // Seven tracks in pages of three make pages 0–2, 3–5 and 6; Read(3, 3) asks for
                // the second page, items 3 to 5.
                Assert.Equal(new[] { "Night Ferry", "Crossing", "Paper Rivers" }, Values(charts.Read(3, 3), iTagManager.Audio.Title));
                var tracks = ReadAll(charts);
                Assert.Equal(new[] { "Harbour Lights", "Low Tide", "Lantern Song", "Night Ferry", "Crossing", "Paper Rivers", "Fold" }, Values(tracks, iTagManager.Audio.Title));
                // tracks[5] is the sixth track, Paper Rivers; its URI carries the device id given
                // to RalvivelDeviceDescription in Client.
                Assert.Equal("deezer://track?version=1&trackId=t6&deviceId=device-1", tracks[5][iTagManager.Audio.Uri].Value);

                // Matching the Album tag returns albums, read by AlbumTitle rather than track
                // title.
                var albums = ReadAll(session.Query(iThread, done => session.Match(iTagManager.Audio.Album, "lanterns", done)));
                Assert.Equal(new[] { "Harbour Lights", "Night Ferry" }, Values(albums, iTagManager.Audio.AlbumTitle));
                Assert.Equal(new[] { "Lantern Song" }, Values(Browse(session, albums, iTagManager.Audio.AlbumTitle, "Harbour Lights").Skip(2).ToArray(), iTagManager.Audio.Title));
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public void FavouritedAlbumIsSeenOnTheNextRead()
        {
            using (var client = SignedIn())
            using (var endpoint = Endpoint(client))
            {
                var session = endpoint.Session(iThread);
                var releases = Browse(session, Root(session), iTagManager.Container.Title, "New releases");
                var album = releases.Single(d => d[iTagManager.Audio.AlbumTitle].Value == "Harbour Lights");
                Assert.True(endpoint.CanFavourite(album));
                Assert.False(endpoint.IsFavourited(album));

                // ContinueWith yields a bool task that completes whether the toggle succeeded or
                // faulted, so Wait does not throw here; the assertion after it is what checks the
                // outcome.
                SessionQueries.Wait(endpoint.ToggleFavourited(album, true).ContinueWith(t => t.IsCompletedSuccessfully));
                Assert.True(endpoint.IsFavourited(album));

                var favourites = Browse(session, Root(session), iTagManager.Container.Title, "Favourites");
                // The new favourite is appended after the one already there, so it sits at index
                // 1.
                Assert.Equal(new[] { "Night Ferry", "Harbour Lights" }, Values(favourites, iTagManager.Audio.AlbumTitle));
                Assert.True(endpoint.IsFavourited(favourites[1]));

                // The stored endpoint now removes it again.
                SessionQueries.Wait(endpoint.ToggleFavourited(album, false).ContinueWith(t => t.IsCompletedSuccessfully));
                favourites = Browse(session, Root(session), iTagManager.Container.Title, "Favourites");
                Assert.Equal(new[] { "Night Ferry" }, Values(favourites, iTagManager.Audio.AlbumTitle));
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public void TrackAddedToPlaylistIsSeenOnTheNextRead()
        {
            using (var client = SignedIn())
            using (var endpoint = Endpoint(client))
            {
                var session = endpoint.Session(iThread);
                var track = Browse(session, Root(session), iTagManager.Container.Title, "Charts")[1];

                var playlists = SessionQueries.Wait(endpoint.GetAvailablePlaylists(track, CancellationToken.None));
                Assert.Equal(new[] { "Road trip" }, Values(playlists.ToArray(), iTagManager.Container.Title));
                Assert.True(SessionQueries.Wait(endpoint.AddItemsToPlaylist(playlists[0], new[] { track })).Success);

                var mine = Browse(session, Root(session), iTagManager.Container.Title, "My playlists");
                var roadTrip = Browse(session, mine, iTagManager.Playlist.Title, "Road trip");
                // Low Tide is appended after the playlist's two existing tracks.
                Assert.Equal(new[] { "Harbour Lights", "Night Ferry", "Low Tide" }, Values(roadTrip, iTagManager.Audio.Title));

                // A new playlist is made with the track in it, through the form the service offers.
                SessionQueries.Wait(endpoint.GetAvailablePlaylists(track, CancellationToken.None));
                // The name contains an ampersand and must come back unchanged in the list below.
                var evening = new MediaDatum("new");
                evening.Add(iTagManager.Playlist.Title, "Evening & after");
                Assert.True(SessionQueries.Wait(endpoint.CreatePlaylist(evening, new[] { track })).Success);
                mine = Browse(session, Root(session), iTagManager.Container.Title, "My playlists");
                // The new playlist is listed after Road trip, so mine[0] below is Road trip.
                Assert.Equal(new[] { "Road trip", "Evening & after" }, Values(mine, iTagManager.Playlist.Title));

                // Removing takes the track's own action from inside the playlist.
                var lowTide = roadTrip.Single(d => d[iTagManager.Audio.Title].Value == "Low Tide");
                // lowTide comes from the roadTrip read taken before CreatePlaylist; removing it
                // leaves the two tracks Road trip started with.
                Assert.True(SessionQueries.Wait(endpoint.RemoveItemsFromPlaylist(mine[0], new[] { lowTide })).Success);
                Assert.Equal(new[] { "Harbour Lights", "Night Ferry" }, Values(Browse(session, mine, iTagManager.Playlist.Title, "Road trip"), iTagManager.Audio.Title));
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public void WrongPasswordIsReportedAndSignOutEndsBrowsing()
        {
            using (var client = Client("deezer"))
            using (var endpoint = Endpoint(client))
            {
                WaitFor(client, ERalvivelServiceState.NoCredentials);
                // A wrong password makes Login return false rather than throw, and the state then
                // moves to InvalidCredentials.
                Assert.False(SessionQueries.Wait(client.Login(kUser, "wrong")));
                WaitFor(client, ERalvivelServiceState.InvalidCredentials);

                // A signed-out device gets the login form in place of the root.
                var session = endpoint.Session(iThread);
                // SessionQueries.Wait surfaces the failure as an AggregateException;
                // GetBaseException unwraps it to the RestAuthenticationError inside.
                Assert.IsType<RestAuthenticationError>(Assert.Throws<AggregateException>(() => Root(session)).GetBaseException());

                Assert.True(SessionQueries.Wait(client.Login(kUser, "harbour")));
                WaitFor(client, ERalvivelServiceState.Available);
                Assert.Equal(5, Root(session).Length);

                // Logout's outcome is turned into a bool so a faulted logout does not throw here;
                // the state and username checks follow.
                SessionQueries.Wait(client.Logout().ContinueWith(t => t.IsCompletedSuccessfully));
                WaitFor(client, ERalvivelServiceState.NoCredentials);
                Assert.Equal(string.Empty, SessionQueries.Wait(client.CurrentUsername.FirstAsync().ToTask()));
                Assert.IsType<RestAuthenticationError>(Assert.Throws<AggregateException>(() => Root(session)).GetBaseException());
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public void RadioNeedsNoSignInAndIsSearchedByStation()
        {
            // The radio service id with its explicit endpoint path; this endpoint uses
            // eWaitForTracksInTransportState instead of None.
            using (var client = Client("ralvivel.radios", "ralvivel/radios"))
            using (var endpoint = new Ralvivel.MediaEndpoint.RalvivelMediaEndpoint(iLog, "ralvivel.radio", "Radio", iThread, client, ERalvivelEndpointOptions.eWaitForTracksInTransportState))
            {
                WaitFor(client, ERalvivelServiceState.Available);
                var session = endpoint.Session(iThread);
                var stations = ReadAll(session.Query(iThread, done => session.Match(iTagManager.Radio.Station, "jazz", done)));
                Assert.Equal(new[] { "Night Jazz" }, Values(stations, iTagManager.Container.Title));
                // The URI names a radioId where track URIs name a trackId, and the device id still
                // comes from Client.
                Assert.Equal("ralvivel.radios://radio?version=1&radioId=s3&deviceId=device-1", stations[0][iTagManager.Audio.Uri].Value);
                Assert.Equal(iTagManager.Radio.Station, stations[0].Type.First());
                iThread.Execute(session.Dispose);
            }
        }
    }
}
