/*
 * Tests the media-endpoint support layer one piece at a time: how the REST client turns HTTP
 * statuses and a stalled server into exceptions, how request URLs are built, how browse-tree ids
 * encode path and type, how chunked and sorted snapshots deliver items, and how device-code login
 * polling paces itself. Each test builds its own objects and disposes them, so no state carries
 * from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using Internet;
using Xunit;

namespace AppTests.MediaEndpointSupport
{
    public class MediaEndpointSupportTests
    {
        [Fact]
        public async Task RestApiTurnsFailedStatusesIntoErrors()
        {
            using (var server = new InternetServer())
            using (var api = new RestApi(server.Url("www.qobuz.com") + "api.json/0.2/", new ohLog.Log(), "Qobuz", new HttpClient()))
            {
                // Each call differs only in its path, so which exception appears depends on the
                // path the local server is asked for.
                Func<string, IRestRequest> request = aCall => RestRequest.Get().WithUrl(aCall).AddQueryString("app_id", "test-app").AddQueryString("album_id", "none");

                // An authentication status and a not-found status each become their own exception
                // type, and the typed Execute and ExecuteRaw overloads map them the same way.
                await Assert.ThrowsAsync<RestAuthenticationError>(() => api.Execute(request("favorite/getUserFavorites"), CancellationToken.None));
                await Assert.ThrowsAsync<NotFoundError>(() => api.Execute(request("album/get"), CancellationToken.None));
                await Assert.ThrowsAsync<RestAuthenticationError>(() => api.Execute<object>(request("favorite/getUserFavorites"), CancellationToken.None));
                await Assert.ThrowsAsync<NotFoundError>(() => api.ExecuteRaw(request("album/get"), CancellationToken.None));
                // With status checking off, a 404 comes back as an ordinary response that reports
                // the status and WasSuccess false.
                var unchecked404 = await api.Execute(request("album/get"), CancellationToken.None, checkResponseStatus: false);

                Assert.Equal(HttpStatusCode.NotFound, unchecked404.StatusCode);
                Assert.False(unchecked404.WasSuccess);
            }
        }

        [Fact]
        public async Task RestApiReportsATimeout()
        {
            // A server that takes the request and never answers.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port; the listener accepts connections but
            // nothing ever reads them or replies, so every request stalls.
            listener.Start();
            var httpClient = new HttpClient();
            using (var api = new RestApi("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", new ohLog.Log(), "Silent", httpClient))
            {
                // Set after the RestApi is built but before any request, since HttpClient refuses
                // a Timeout change once it has sent a request; 300 ms keeps the test short.
                httpClient.Timeout = TimeSpan.FromMilliseconds(300);
                // The test expects the client's timeout to surface as TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => api.Execute(RestRequest.Get().WithUrl("anything"), CancellationToken.None));
            }
            listener.Stop();
        }

        [Fact]
        public void RequestUrlIsBuiltFromSegmentsAndEscapedQuery()
        {
            // Both {id} placeholders take the single segment value 7, "a&b c" is escaped to
            // a%26b%20c, and the array becomes a repeated n=1&n=2.
            var request = RestRequest.Get().WithUrl("users/{id}/playlists/{id}").AddUrlSegment("id", 7).AddQueryString("q", "a&b c").AddQueryString("n", new[] { 1, 2 });

            Assert.Equal("users/7/playlists/7?q=a%26b%20c&n=1&n=2", RestApi.BuildUrl(request));
            // A placeholder with no segment value cannot be built, and a DELETE request refuses a
            // body.
            Assert.Throws<InvalidOperationException>(() => RestApi.BuildUrl(RestRequest.Get().WithUrl("users/{id}")));
            Assert.Throws<InvalidOperationException>(() => RestRequest.Delete().AddToRequestBody("a", "b"));
        }

        [Fact]
        public void BrowseTreeIdsCarryTheirPathAndType()
        {
            var tags = new TagManager();
            var support = new BrowseTreeSupport("qobuz", tags);
            var favourites = support.CreateContainer(null, "root", "favourites", tags.Container.Title);
            var album = support.CreateAlbum(favourites, "al-3001");

            Assert.True(support.Supports(album));
            // A datum whose id names a different endpoint is not handled by this support object.
            Assert.False(support.Supports(new MediaDatum("endpoint://tidal/root/x?type=album")));
            Assert.Equal(EDatumType.container, support.GetDatumType(favourites));
            Assert.Equal(EDatumType.album, support.GetDatumType(album));
            Assert.Equal("al-3001", support.GetKeyId(album));
            // The album's id keeps the path of its parent container, so its "root" key gives the
            // container's name; the container itself has no albumId key.
            Assert.Equal("favourites", support.Search(album, "root"));
            Assert.Null(support.Search(favourites, "albumId"));
        }

        [Fact]
        public async Task ChunksAreJoinedInIndexOrder()
        {
            // Later chunks answer first.
            var snapshot = new Snapshot<int, int>(250, (aIndex, aCount, aToken, aCallback, aError, aModified) =>
                Task.Delay(300 - (int)aIndex).ContinueWith(_ => aCallback(new Fragment<int>(aIndex, Enumerable.Range((int)aIndex, (int)aCount)))));

            var items = await snapshot.ReadChunked(100, CancellationToken.None);

            // Despite the reversed arrival, the result is 0 to 249 in order.
            Assert.Equal(Enumerable.Range(0, 250), items);
        }

        [Fact]
        public async Task SortedSnapshotServesTheSourceInOrder()
        {
            var tags = new TagManager();
            var source = new WatchableSnapshot<string>(null, new ListSnapshot<string>(new[] { "c", "a", "b" }), aId => new MediaDatum(aId), null, null);

            // Ordinal order turns c, a, b into a, b, c.
            var sorted = await source.Sort(Comparer<IMediaDatum>.Create((x, y) => string.CompareOrdinal(x.Id, y.Id)), CancellationToken.None);
            var page = new TaskCompletionSource<string[]>();
            // Reading 2 items from index 1 of the sorted snapshot gives b and c; the callback
            // completes the task awaited below.
            sorted.Read(1, 2, CancellationToken.None, aFragment => page.SetResult(aFragment.Data.Select(d => d.Id).ToArray()));

            Assert.Equal(3u, sorted.Total);
            Assert.Equal(new[] { "b", "c" }, await page.Task);
        }

        /// <summary>
        /// Answers polls from a fixed script; every other member throws, so the tests prove that
        /// Poll calls PollForToken alone.
        /// </summary>
        private sealed class Handler : IOAuthLoginHandler
        {
            private readonly Queue<OAuth.EPollingInstruction> iInstructions;

            public Handler(params OAuth.EPollingInstruction[] aInstructions)
            {
                iInstructions = new Queue<OAuth.EPollingInstruction>(aInstructions);
            }

            public Task<(OAuth.EPollingInstruction instruction, OAuthToken token)> PollForToken(string aDeviceCode, CancellationToken aCancellationToken)
            {
                var instruction = iInstructions.Dequeue();
                // The token carries the device code, so the caller can check which code was
                // polled.
                return Task.FromResult((instruction, instruction == OAuth.EPollingInstruction.Complete ? new OAuthToken("access-" + aDeviceCode, 3600, "refresh") : null));
            }

            public IEnumerable<string> CookieDomains => throw new NotSupportedException();
            public string GetLoginUrl() => throw new NotSupportedException();
            public bool TryParseRedirectUrl(Uri aUri, out string aCode) => throw new NotSupportedException();
            public Task<OAuthToken> GetInitialToken(string aCode, CancellationToken aToken) => throw new NotSupportedException();
            public Task<OAuthToken> FetchAccessToken(string aRefresh, CancellationToken aToken) => throw new NotSupportedException();
            public Task<string> GetUsernameForToken(string aAccess, CancellationToken aToken) => throw new NotSupportedException();
            public Task<ILimitedInputFlowResponse> BeginLimitedInputFlow(CancellationToken aToken) => throw new NotSupportedException();
        }

        /// <summary>
        /// Records each requested pause instead of sleeping, with 10 ms as the base interval.
        /// </summary>
        private sealed class RecordingPoller : LifPoller
        {
            public readonly List<int> Waits = new List<int>();

            public RecordingPoller(IOAuthLoginHandler aHandler) : base(aHandler, 10)
            {
            }

            protected override Task Sleep(int aMilliseconds)
            {
                Waits.Add(aMilliseconds);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task DeviceCodePollingWaitsLongerAfterSlowDownAndStopsOnFailure()
        {
            using (var poller = new RecordingPoller(new Handler(OAuth.EPollingInstruction.PollAgain, OAuth.EPollingInstruction.SlowDown, OAuth.EPollingInstruction.PollAgain, OAuth.EPollingInstruction.Complete)))
            using (var failing = new RecordingPoller(new Handler(OAuth.EPollingInstruction.PollAgain, OAuth.EPollingInstruction.Failed)))
            {
                var token = await poller.Poll("dev1");

                Assert.Equal("access-dev1", token.AccessToken);
                // Four answers give three recorded waits: 10, then 1010 once SlowDown adds 1000,
                // and the longer interval stays after the next PollAgain.
                Assert.Equal(new[] { 10, 1010, 1010 }, poller.Waits);
                // A Failed answer ends polling with LifPollerException rather than another wait.
                await Assert.ThrowsAsync<LifPollerException>(() => failing.Poll("dev2"));
            }
        }
    }
}
