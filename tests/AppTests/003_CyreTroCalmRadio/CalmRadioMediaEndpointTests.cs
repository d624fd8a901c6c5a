/*
 * Joins Calm Radio the way the app does and browses it through the resulting endpoint. Credentials
 * are checked by CalmRadioCredentialsVerifier, then stored and logged in on PlayerCredentials,
 * whose login delegate is PlayerLogin; a CalmRadioCredentialsServiceAuthenticator over those
 * player credentials feeds CalmRadioMediaEndpointFactory. The test then reads tabs, categories,
 * one category's channels and the favourites, and unfavourites a channel on iThread. All HTTP goes
 * through clients made by iHttp over iServer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.CalmRadio.MediaEndpoint;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using Internet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppTests.CalmRadio
{
    /// <summary>
    /// Calm Radio as the app joins it: the user's details are verified with Calm Radio, handed to the
    /// player, and the endpoint factory signs in through the player's credentials service.
    /// </summary>
    public class CalmRadioMediaEndpointTests : IDisposable
    {
        private const string kBaseUri = "https://api.calmradio.com/";
        private readonly InternetServer iServer = new InternetServer();
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly ohLog.ILog iLog = new ohLog.Log();
        private readonly TagManager iTagManager = new TagManager();
        private readonly HttpClientFactory iHttp;
        private readonly PlayerCredentials iPlayer;

        public CalmRadioMediaEndpointTests()
        {
            iHttp = new HttpClientFactory(new InternetMessageHandlerFactory(iServer));
            // PlayerLogin turns a user and password into a token; the third argument returns the
            // token it is given unchanged.
            iPlayer = new PlayerCredentials(iThread, PlayerLogin, aToken => aToken);
        }

        public void Dispose()
        {
            iThread.Dispose();
            iServer.Dispose();
        }

        /// <summary>
        /// Opens its own RestApi for each login and disposes it; the token is the reply's token
        /// field.
        /// </summary>
        private async Task<string> PlayerLogin(string aUsername, string aPassword)
        {
            using (var api = Api(kBaseUri))
            {
                var request = RestRequest.Get().WithUrl("get_token").AddQueryString("user", aUsername).AddQueryString("pass", aPassword);
                return (string)(await api.Execute<JObject>(request, CancellationToken.None)).Data["token"];
            }
        }

        private RestApi Api(string aBaseUri)
        {
            return new RestApi(aBaseUri, iLog, "CalmRadio", iHttp.CreateClient());
        }

        [Fact]
        public async Task SignedInUserBrowsesCategoriesAndFavourites()
        {
            using (var verifier = new CalmRadioCredentialsVerifier(iHttp, kBaseUri, iLog))
            {
                Assert.True(await verifier.Verify("calmlistener", "serenity"));
            }
            // Login takes no arguments, so it works from what Set stored and must follow it.
            await iPlayer.Set("calmlistener", "serenity");
            await iPlayer.Login();

            // As the Calm Radio service builds it once the player reports its credentials.
            var authenticator = new CalmRadioCredentialsServiceAuthenticator(iThread, iPlayer, "calmlistener");
            // The two RestApi objects cover the API host and the player path; artwork URLs are
            // built on the third base, as the category artwork below shows.
            var factory = new CalmRadioMediaEndpointFactory(authenticator, iTagManager, iThread, aLocale => null, iLog, Api(kBaseUri), Api("https://calmradio.com/player/"), "https://arts.calmradio.com");

            using (var endpoint = SessionQueries.Created(factory.Create))
            {
                string[] tabs = null;
                // tabs is read straight after FetchTabs returns, so the callback must have run by
                // then.
                endpoint.FetchTabs(t => tabs = t.ToArray(), new[] { "en" });
                // Each tab is a title and a tag id joined by a comma.
                Assert.Equal(new[] { "Categories," + iTagManager.Audio.Genre.Id, "My Calm Radio," + iTagManager.Browse.Favourites.Id }, tabs);

                var session = endpoint.Session(iThread);
                // Ten is enough for the four categories; categories[1] is Baroque.
                var categories = session.Query(iThread, done => session.List(iTagManager.Audio.Genre, done)).Read(0, 10);
                Assert.Equal(new[] { "Ambient", "Baroque", "Nature", "Piano" }, categories.Select(d => d[iTagManager.Container.Title].Value));
                Assert.Equal("https://arts.calmradio.com/categories/baroque.jpg", categories[1][iTagManager.Container.Artwork].Value);

                // Only the first two of Baroque's channels are read.
                var channels = session.Query(iThread, done => session.Browse(categories[1], done)).Read(0, 2);
                Assert.Equal(new[] { "Bach", "Handel" }, channels.Select(d => d[iTagManager.Audio.Title].Value));
                Assert.Equal(iTagManager.Radio.Station, channels[0].Type.First());
                Assert.Equal("https://arts.calmradio.com/streams/bach-320", channels[0][iTagManager.Audio.Uri].Value);

                var favourites = session.Query(iThread, done => session.List(iTagManager.Browse.Favourites, done)).Read(0, 10);
                Assert.Equal(new[] { "Bach" }, favourites.Select(d => d[iTagManager.Audio.Title].Value));

                // a channel, not a category, is favouritable; unfavourited, it leaves the favourites
                var toggle = (IMediaEndpointFavourites)endpoint;
                Assert.False(toggle.CanFavourite(categories[1]));
                // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on
                // iThread when SetResult runs there.
                var removed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // ToggleFavourited is called on iThread and reports completion through its
                // callback.
                iThread.Execute(() => toggle.ToggleFavourited(channels[0], false, () => removed.SetResult(true)));
                await removed.Task;
                Assert.False(toggle.IsFavourited(channels[0]));
                // With Bach removed, a fresh favourites query has no entries.
                Assert.Equal(0u, session.Query(iThread, done => session.List(iTagManager.Browse.Favourites, done)).Total);
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public async Task WrongPasswordIsNotVerified()
        {
            using (var verifier = new CalmRadioCredentialsVerifier(iHttp, kBaseUri, iLog))
            {
                // A wrong password gives false rather than an exception.
                Assert.False(await verifier.Verify("calmlistener", "wrong"));
            }
        }
    }
}
