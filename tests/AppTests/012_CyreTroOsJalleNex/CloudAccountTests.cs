using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppTests.Rooms;
using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.JalleNex.DeviceAssociation;
using Internet;
using Xunit;

namespace AppTests.JalleNex
{
    public class CloudAccountTests : IDisposable
    {
        private static readonly string[] kScopes = { "association_management" };
        private const string kRedirect = "https://www.vendor.example/";
        private const string kEmail = "listener@vendor.example";

        private readonly InternetServer iServer = new InternetServer();
        private readonly RoomsNetwork iRooms = new RoomsNetwork();
        private readonly ohLog.ILog iLog = new ohLog.Log();
        private readonly IHttpClientFactory iHttp = new HttpClientFactory(new DefaultMessageHandlerFactory());
        /// <summary>
        /// A new random state for each test instance; a redirect must carry it back for its code to
        /// be accepted.
        /// </summary>
        private readonly string iCsrf = Guid.NewGuid().ToString("N");
        private readonly IWatchableThread iThread;
        private JalleNexAuthentication iAuthentication;

        public CloudAccountTests()
        {
            // As ModelJalleNex builds it, with a token endpoint that refuses every call.
            iThread = iRooms.Thread;
            var userInfo = new UserInfoEndpoint(new Uri(iServer.Url("www.vendor.example") + "auth/connect/userinfo"), iHttp, iLog);
            // The authentication object is created on the same watchable thread it is given.
            iThread.Execute(() => iAuthentication = new JalleNexAuthentication(iThread, new RefusingTokenEndpoint(), userInfo, new BearerTokenValidator(kScopes, iLog), iLog));
        }

        public void Dispose()
        {
            iThread.Execute(() => iAuthentication.Dispose());
            iRooms.Dispose();
            iServer.Dispose();
        }

        private class RefusingTokenEndpoint : ITokenEndpoint
        {
            /// <summary>
            /// Both calls throw NotSupportedException, so any step that asks this endpoint for a
            /// refresh token fails.
            /// </summary>
            public Task<RefreshTokenResponse> GetRefreshToken(string authCode, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<RefreshTokenResponse> RenewRefreshToken(string refreshToken, CancellationToken cancellationToken) => throw new NotSupportedException();
        }

        // The sign-in page as the app's web view shows it: the URL the app builds, the user's e-mail and
        // password posted there, and the redirect the page answers with.
        private async Task<Uri> SignInPage(string aUser, string aPassword, string[] aScopes = null)
        {
            // The URL carries the CSRF state, the redirect address and the scopes, plus a new Guid
            // on each call.
            var url = AuthenticationEndpointHelper.CreateAuthEndpointUrl(iServer.Url("www.vendor.example") + "auth/connect/authorize", iCsrf,
                                                                         "YOUR_CLIENT_ID", kRedirect, false, Guid.NewGuid(), aScopes ?? kScopes);
            return await PostSignIn(url, aUser, aPassword);
        }

        // The web view's part: the sign-in page at aUrl, its form posted, the address it redirects to.
        internal static async Task<Uri> PostSignIn(string aUrl, string aUser, string aPassword)
        {
            // Redirects are not followed, so the 302 Found answer and its Location header can be
            // read.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // The page must first serve a form before the credentials are posted to the same
                // URL.
                Assert.Contains("<form", await client.GetStringAsync(aUrl));
                var reply = await client.PostAsync(aUrl, new FormUrlEncodedContent(new Dictionary<string, string> { { "username", aUser }, { "password", aPassword } }));
                Assert.Equal(HttpStatusCode.Found, reply.StatusCode);
                return reply.Headers.Location;
            }
        }

        private async Task SignIn()
        {
            // Login is called from the test's thread; Until then waits on the watchable thread for
            // the status to report signed in.
            iAuthentication.Login(AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(await SignInPage(kEmail, "hifi"), iCsrf, kRedirect, false));
            await Until(() => iAuthentication.Status.Value.IsLoggedIn);
        }

        private async Task Until(Func<bool> aCondition)
        {
            // Up to 250 polls 20 ms apart, about 5 seconds, each read on the watchable thread; the
            // final Assert fails the test if the condition never held.
            for (int i = 0; i < 250 && !iRooms.Read(aCondition); i++)
            {
                await Task.Delay(20);
            }
            Assert.True(iRooms.Read(aCondition));
        }

        [Fact]
        public async Task SignInThroughTheRedirectReadsTheUsersEmail()
        {
            await SignIn();

            Assert.Equal(kEmail, iAuthentication.Status.Value.Email);
        }

        [Fact]
        public async Task OnlyARedirectWithTheCsrfStateAndAKnownTokenSignsIn()
        {
            var redirect = await SignInPage(kEmail, "hifi");
            // A different state is rejected, and so is the same fragment on a host other than the
            // redirect address.
            Assert.Null(AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(redirect, "another state", kRedirect, false));
            Assert.Null(AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(new Uri("https://elsewhere.example/" + redirect.Fragment), iCsrf, kRedirect, false));

            // A sign-in that asks only for openid, without the association scope.
            var unscoped = AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(await SignInPage(kEmail, "hifi", new[] { "openid" }), iCsrf, kRedirect, false);
            // Built by hand: a fixed first segment, a payload claiming the association scope and
            // an empty last segment.
            var forged = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"scope\":\"association_management\"}")).TrimEnd('=') + ".";
            var token = AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(redirect, iCsrf, kRedirect, false);
            var seen = new List<IAuthenticationStatus>();
            // Records every status the authentication publishes, so the test can see which tokens
            // ever signed in.
            iThread.Execute(() => iAuthentication.Status.CreateWatcher(s => seen.Add(s)));
            iAuthentication.Login(unscoped);
            iAuthentication.Login(forged);
            iAuthentication.Login(token);
            await Until(() => iAuthentication.Status.Value.IsLoggedIn);

            // Of the three logins, only the real token with the association scope ever produced a
            // logged-in status.
            Assert.Equal(new[] { token }, iRooms.Read(() => seen.Where(s => s.IsLoggedIn).Select(s => s.BearerToken).ToArray()));
        }

        [Fact]
        public async Task PollerListsTheAccountsPlayers()
        {
            await SignIn();
            AssociatedDevicesPoller poller = null;
            iThread.Execute(() => poller = new AssociatedDevicesPoller(iThread, iHttp, iAuthentication, iServer.Url("api.vendor.example"), iLog));

            // The account holds players 1001 and 4242; the serials are sorted before comparing.
            await Until(() => poller.Devices.Value.Select(d => d.SerialNumber).OrderBy(s => s).SequenceEqual(new[] { "1001", "4242" }));

            iThread.Execute(() => poller.Dispose());
        }

        [Fact]
        public async Task ATokenTheDevicesApiRefusesSignsTheUserOut()
        {
            await SignIn();
            using (var otherCloud = new InternetServer())
            {
                AssociatedDevicesPoller poller = null;
                iThread.Execute(() => poller = new AssociatedDevicesPoller(iThread, iHttp, iAuthentication, otherCloud.Url("api.vendor.example"), iLog));

                // The refusal signs the user out.
                await Until(() => !iAuthentication.Status.Value.IsLoggedIn);

                iThread.Execute(() => poller.Dispose());
            }
        }

        // The account's players merged with the stand-in players on the network: 1001 (associated with
        // this account), 2002 (not associated, reaching the cloud through the Internet stand-in) and
        // 4242 (in the account only).
        private async Task<(AssociatedDevicesPoller, AssociatedDevicesWatcher, Topology1)> AccountAndNetwork()
        {
            await SignIn();
            iRooms.Run("network add player 1001 Lounge Lounge\nnetwork 1001 attributes Info Volume Cloud\nnetwork 1001 cloud Associated " + iAuthentication.Status.Value.UserId +
                       "\nnetwork add player 2002 Kitchen Kitchen\nnetwork 2002 attributes Info Volume Cloud\nnetwork 2002 internet " + iServer.BaseUrl + "\nwait");
            // A separate Topology1 over the same network supplies the products; the calling test
            // disposes it.
            var products = new Topology1(iRooms.Network, iLog);
            AssociatedDevicesPoller poller = null;
            AssociatedDevicesWatcher watcher = null;
            iThread.Execute(() =>
            {
                poller = new AssociatedDevicesPoller(iThread, iHttp, iAuthentication, iServer.Url("api.vendor.example"), iLog);
                watcher = new AssociatedDevicesWatcher(iThread, products.Products, poller.Devices, iAuthentication.Status, iLog);
            });
            return (poller, watcher, products);
        }

        private ECloudAssociationState? State(AssociatedDevicesWatcher aWatcher, string aProductId)
        {
            // Null when the watcher lists no device with that product id.
            return aWatcher.Devices.Value.FirstOrDefault(d => d.ProductId == aProductId)?.AssociationState.Value;
        }

        [Fact]
        public async Task WatcherShowsTheAccountsPlayersAndThoseOnTheNetwork()
        {
            var (poller, watcher, products) = await AccountAndNetwork();

            // 1001 is associated with this user, 2002 is on the network but not associated, and
            // 4242 is known only from the account, so it is not present.
            await Until(() => State(watcher, "1001") == (ECloudAssociationState.Associated | ECloudAssociationState.ToCurrentUser) &&
                              State(watcher, "2002") == ECloudAssociationState.NotAssociated &&
                              State(watcher, "4242") == ECloudAssociationState.NotPresent);
            Assert.True(iRooms.Read(() => State(watcher, "1001").Value.IsAssociatedWithCurrentUser() && !State(watcher, "4242").Value.IsDeviceAvailable()));

            // Watcher before poller, both on the thread, then the products layer.
            iThread.Execute(() => { watcher.Dispose(); poller.Dispose(); });
            products.Dispose();
        }

        [Fact]
        public async Task AssociatingAPlayerAndDisassociatingThroughTheAccountChangeWhatTheAppShows()
        {
            var (poller, watcher, products) = await AccountAndNetwork();
            await Until(() => State(watcher, "2002") == ECloudAssociationState.NotAssociated && State(watcher, "4242") != null);

            // The device is fetched on the watchable thread; Associate is then awaited from the
            // test.
            await iRooms.Read(() => watcher.Devices.Value.First(d => d.ProductId == "2002")).Associate();
            await Until(() => State(watcher, "2002").Value.IsAssociatedWithCurrentUser());

            await iRooms.Read(() => watcher.Devices.Value.First(d => d.ProductId == "4242")).Disassociate();
            // CheckNow polls straight away, so the poller's list is refreshed after the
            // disassociation and 4242 leaves both lists.
            poller.CheckNow();
            await Until(() => State(watcher, "4242") == null && poller.Devices.Value.All(d => d.SerialNumber != "4242"));

            iThread.Execute(() => { watcher.Dispose(); poller.Dispose(); });
            products.Dispose();
        }
    }
}
