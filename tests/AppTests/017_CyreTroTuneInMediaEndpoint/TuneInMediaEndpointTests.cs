/*
 * Drives the TuneIn media endpoint against the test's InternetServer. The constructor creates
 * PlayerCredentials whose login callback checks the password with a TuneIn client. CreateEndpoint
 * first checks a wrong and a right password with TuneInCredentialsVerifier, then sets and logs in
 * the player credentials. It builds the authenticator on the WatchableThread and the endpoint
 * through the factory, then sets the user name on the endpoint. The tests browse and search, check
 * that a search fails once the server is gone, and check that presets can be favourited after the
 * password is verified and set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppTests.TuneIn;
using CyreTro.Os.App;
using CyreTro.TuneIn;
using CyreTro.TuneIn.MediaEndpoint;
using Internet;
using Xunit;

namespace AppTests.TuneInMediaEndpoint
{
    /// <summary>
    /// TuneIn as the app joins it: the player's credentials service logs in, the endpoint factory
    /// builds the endpoint and is told the user name; the user's password is verified before
    /// presets can be changed.
    /// </summary>
    public class TuneInMediaEndpointTests : IDisposable
    {
        private readonly InternetServer iServer = new InternetServer();
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly TagManager iTagManager = new TagManager();
        /// <summary>
        /// Holds the player's user name and password. Created once per test instance and used by
        /// CreateEndpoint.
        /// </summary>
        private readonly PlayerCredentials iPlayer;

        public TuneInMediaEndpointTests()
        {
            // The player checks the account with TuneIn and reports its partner id as the data.
            iPlayer = new PlayerCredentials(iThread, PlayerLogin, aToken => "{\"partnerId\": \"player\"}");
        }

        public void Dispose()
        {
            iThread.Dispose();
            iServer.Dispose();
        }

        /// <summary>
        /// Login callback for PlayerCredentials. A wrong password fails the Assert inside it, so
        /// the player's login fails too. The returned "ok" is not checked here.
        /// </summary>
        private async Task<string> PlayerLogin(string aUsername, string aPassword)
        {
            using (var client = TuneInClientTests.Client(iServer, aUsername))
            {
                Assert.True(await client.VerifyCredentials(aPassword));
                return "ok";
            }
        }

        private async Task<IProxyMediaEndpoint> CreateEndpoint()
        {
            // The user's details are checked with TuneIn first.
            using (var verifier = new TuneInCredentialsVerifier(new CyreTro.Os.App.HttpClients.HttpClientFactory(new InternetMessageHandlerFactory(iServer)), "partner", new ohLog.Log()))
            {
                // A wrong password must be refused and the right one accepted, both through the
                // same verifier.
                Assert.False(await verifier.Verify(TuneInClientTests.kUser, "wrong"));
                Assert.True(await verifier.Verify(TuneInClientTests.kUser, TuneInClientTests.kPassword));
            }
            // The user's details are given to the player, which logs in.
            await iPlayer.Set(TuneInClientTests.kUser, TuneInClientTests.kPassword);
            await iPlayer.Login();
            // As the TuneIn service builds it once the player reports its credentials.
            var options = new TuneInSessionOptions(string.Empty);
            var api = new CyreTro.MediaEndpoint.Support.RestApi(options.BaseUri, new ohLog.Log(), "TuneIn", new CyreTro.Os.App.HttpClients.HttpClientFactory(new InternetMessageHandlerFactory(iServer)).CreateClient());
            TuneInCredentialsServiceAuthenticator authenticator = null;
            // The next line uses authenticator, so the code relies on Execute having run the
            // constructor by the time it returns.
            iThread.Execute(() => authenticator = new TuneInCredentialsServiceAuthenticator(iThread, iPlayer));
            var created = new TaskCompletionSource<IProxyMediaEndpoint>();
            new TuneInMediaEndpointFactory(authenticator, iTagManager, iThread, new ohLog.Log(), api, options).Create(CancellationToken.None, e => created.TrySetResult(e), e => created.TrySetException(e));
            var endpoint = await created.Task.WaitAsync(TimeSpan.FromSeconds(10));
            ((IFavouritingRequiresAuthenticationEndpoint)endpoint).Username = TuneInClientTests.kUser;
            return endpoint;
        }

        /// <summary>
        /// Container title, else audio title, then " " plus the Favourited value when that tag
        /// exists. A station matched for "jazz" reads "Blue Note Nights False" until it is
        /// favourited.
        /// </summary>
        private string Text(IMediaDatum aDatum)
        {
            return (aDatum[iTagManager.Container.Title] ?? aDatum[iTagManager.Audio.Title]).Value + (aDatum[iTagManager.Audio.Favourited] != null ? " " + aDatum[iTagManager.Audio.Favourited].Value : "");
        }

        private string[] Texts(IWatchableSnapshot<IMediaDatum> aSnapshot)
        {
            return aSnapshot.Read(0, aSnapshot.Total).Select(Text).ToArray();
        }

        [Fact]
        public async Task SessionBrowsesFromTheRootIntoASectionAndSearches()
        {
            using (var endpoint = await CreateEndpoint())
            {
                var session = endpoint.Session(iThread);
                // Browse with null lists the root sections. "Presets" is index 0 and "Local Radio"
                // is index 1.
                var home = session.Query(iThread, c => session.Browse(null, c));
                Assert.Equal(new[] { "Presets", "Local Radio", "Music", "Talk", "Trending on TuneIn" }, Texts(home));

                var local = session.Query(iThread, c => session.Browse(home.Read(1, 1).Single(), c));
                Assert.Equal(new[] { "Stations" }, Texts(local));
                // The second station under "Stations". Its text and play URI are checked together.
                var station = session.Query(iThread, c => session.Browse(local.Read(0, 1).Single(), c)).Read(1, 1).Single();
                Assert.Equal("Radio Northlight True http://opml.radiotime.com/Tune.ashx?id=s1002", Text(station) + " " + station[iTagManager.Audio.Uri].Value);

                // Match on the show tag. The first show's episodes are listed by browsing it.
                var shows = session.Query(iThread, c => session.Match(iTagManager.Radio.Show, "harbour", c));
                Assert.Equal(new[] { "Episode 1: Tides", "Episode 2: Ships" }, Texts(session.Query(iThread, c => session.Browse(shows.Read(0, 1).Single(), c))));
                Assert.Equal(new[] { "Blue Note Nights False" }, Texts(session.Query(iThread, c => session.Match(iTagManager.Radio.Station, "jazz", c))));
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public async Task SearchThatCannotReachTuneInIsReported()
        {
            using (var endpoint = await CreateEndpoint())
            {
                var session = endpoint.Session(iThread);
                // The server is disposed after the session exists, so the Match below cannot reach
                // it.
                iServer.Dispose();

                // Query surfaces the failure wrapped. GetBaseException unwraps it to the
                // TaskCanceledException.
                var error = Assert.ThrowsAny<Exception>(() => session.Query(iThread, c => session.Match(iTagManager.Radio.Station, "jazz", c)));
                Assert.IsType<TaskCanceledException>(error.GetBaseException());
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public async Task PresetIsFavouritedOnceThePasswordIsVerified()
        {
            using (var endpoint = await CreateEndpoint())
            {
                var tuneIn = (ITuneInEndpoint)endpoint;
                var account = (IFavouritingRequiresAuthenticationEndpoint)endpoint;
                var favourites = ((CyreTro.TuneIn.MediaEndpoint.TuneInMediaEndpoint)endpoint).FavouritesManager;
                var session = endpoint.Session(iThread);
                var jazz = session.Query(iThread, c => session.Match(iTagManager.Radio.Station, "jazz", c)).Read(0, 1).Single();

                // Verify alone does not authenticate. IsAuthenticated becomes true once Password
                // is assigned.
                Assert.False(tuneIn.IsAuthenticated);
                Assert.False(await account.Verify("wrong"));
                Assert.True(await account.Verify(TuneInClientTests.kPassword));
                account.Password = TuneInClientTests.kPassword;
                Assert.True(tuneIn.IsAuthenticated);

                Assert.True(favourites.CanFavourite(jazz));
                // After favouriting, the station reads True both in search results and under the
                // root's first section. That section then lists it after "Radio Northlight".
                await favourites.ToggleFavourited(jazz, true);
                Assert.True(favourites.IsFavourited(jazz));
                Assert.Equal(new[] { "Blue Note Nights True" }, Texts(session.Query(iThread, c => session.Match(iTagManager.Radio.Station, "jazz", c))));
                var home = session.Query(iThread, c => session.Browse(null, c));
                Assert.Equal(new[] { "Radio Northlight True", "Blue Note Nights True" }, Texts(session.Query(iThread, c => session.Browse(home.Read(0, 1).Single(), c))));

                // Un-favouriting turns the search result back to False.
                await favourites.ToggleFavourited(jazz, false);
                Assert.False(favourites.IsFavourited(jazz));
                Assert.Equal(new[] { "Blue Note Nights False" }, Texts(session.Query(iThread, c => session.Match(iTagManager.Radio.Station, "jazz", c))));
                iThread.Execute(session.Dispose);
            }
        }
    }
}
