using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly ohLog.ILog iLog = new ohLog.Log();
        private readonly IHttpClientFactory iHttp = new HttpClientFactory(new DefaultMessageHandlerFactory());
        private readonly string iCsrf = Guid.NewGuid().ToString("N");
        private JalleNexAuthentication iAuthentication;

        public CloudAccountTests()
        {
            // As ModelJalleNex builds it, with a token endpoint that refuses every call.
            var userInfo = new UserInfoEndpoint(new Uri(iServer.Url("www.vendor.example") + "auth/connect/userinfo"), iHttp, iLog);
            iThread.Execute(() => iAuthentication = new JalleNexAuthentication(iThread, new RefusingTokenEndpoint(), userInfo, new BearerTokenValidator(kScopes, iLog), iLog));
        }

        public void Dispose()
        {
            iThread.Execute(() => iAuthentication.Dispose());
            iThread.Dispose();
            iServer.Dispose();
        }

        private class RefusingTokenEndpoint : ITokenEndpoint
        {
            public Task<RefreshTokenResponse> GetRefreshToken(string authCode, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<RefreshTokenResponse> RenewRefreshToken(string refreshToken, CancellationToken cancellationToken) => throw new NotSupportedException();
        }

        // The sign-in page as the app's web view shows it: the URL the app builds, the user's e-mail and
        // password posted there, and the redirect the page answers with.
        private async Task<Uri> SignInPage(string aUser, string aPassword, string[] aScopes = null)
        {
            var url = AuthenticationEndpointHelper.CreateAuthEndpointUrl(iServer.Url("www.vendor.example") + "auth/connect/authorize", iCsrf,
                                                                         "YOUR_CLIENT_ID", kRedirect, false, Guid.NewGuid(), aScopes ?? kScopes);
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                Assert.Contains("<form", await client.GetStringAsync(url));
                var reply = await client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { { "username", aUser }, { "password", aPassword } }));
                Assert.Equal(HttpStatusCode.Found, reply.StatusCode);
                return reply.Headers.Location;
            }
        }

        private async Task SignIn()
        {
            iAuthentication.Login(AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(await SignInPage(kEmail, "hifi"), iCsrf, kRedirect, false));
            await Until(() => iAuthentication.Status.Value.IsLoggedIn);
        }

        private T OnThread<T>(Func<T> aRead)
        {
            T value = default(T);
            iThread.Execute(() => value = aRead());
            return value;
        }

        private async Task Until(Func<bool> aCondition)
        {
            for (int i = 0; i < 250 && !OnThread(aCondition); i++)
            {
                await Task.Delay(20);
            }
            Assert.True(OnThread(aCondition));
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
            Assert.Null(AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(redirect, "another state", kRedirect, false));
            Assert.Null(AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(new Uri("https://elsewhere.example/" + redirect.Fragment), iCsrf, kRedirect, false));

            var unscoped = AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(await SignInPage(kEmail, "hifi", new[] { "openid" }), iCsrf, kRedirect, false);
            var forged = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"scope\":\"association_management\"}")).TrimEnd('=') + ".";
            var token = AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(redirect, iCsrf, kRedirect, false);
            var seen = new List<IAuthenticationStatus>();
            iThread.Execute(() => iAuthentication.Status.CreateWatcher(s => seen.Add(s)));
            iAuthentication.Login(unscoped);
            iAuthentication.Login(forged);
            iAuthentication.Login(token);
            await Until(() => iAuthentication.Status.Value.IsLoggedIn);

            Assert.Equal(new[] { token }, OnThread(() => seen.Where(s => s.IsLoggedIn).Select(s => s.BearerToken).ToArray()));
        }

        [Fact]
        public async Task PollerListsTheAccountsPlayers()
        {
            await SignIn();
            AssociatedDevicesPoller poller = null;
            iThread.Execute(() => poller = new AssociatedDevicesPoller(iThread, iHttp, iAuthentication, iServer.Url("api.vendor.example"), iLog));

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

                await Until(() => !iAuthentication.Status.Value.IsLoggedIn);

                iThread.Execute(() => poller.Dispose());
            }
        }

        // A player on the network with a cloud service, as the device layer hands them out (the
        // stand-in players of stubs/Topology have no cloud service yet).
        private sealed class Player : IProxyProduct, IDevice, IProxyCloud
        {
            private readonly IWatchableThread iThread;

            public Player(IWatchableThread aThread, string aSerial, string aAssociationStatus)
            {
                iThread = aThread;
                ProductId = aSerial;
                AssociationStatus = new Watchable<string>(aThread, "AssociationStatus", aAssociationStatus);
                AccountId = new Watchable<string>(aThread, "AccountId", string.Empty);
                Connected = new Watchable<bool>(aThread, "Connected", true);
            }

            public string ProductId { get; }
            public IDevice Device => this;
            public string Udn => ProductId;
            public IEnumerable<string> Attributes => new[] { "Info", "Volume", "Cloud" };
            public string ModelName => "Stream Player";
            public string ManufacturerName => "Vendor";
            public string ProductImageUri => null;
            public IWatchable<string> Room => null;
            public IWatchable<string> Name => null;
            public IWatchable<string> SourceXml => null;
            public IWatchable<uint> SourceIndex => null;
            public IWatchable<bool> Standby => null;
            public Watchable<string> AssociationStatus { get; }
            public Watchable<string> AccountId { get; }
            public Watchable<bool> Connected { get; }
            IWatchable<string> IProxyCloud.AssociationStatus => AssociationStatus;
            IWatchable<string> IProxyCloud.AccountId => AccountId;
            IWatchable<bool> IProxyCloud.Connected => Connected;
            public Task SetSourceIndex(uint aValue) => throw new NotSupportedException();
            public Task SetStandby(bool aValue) => throw new NotSupportedException();
            public void Dispose() { }

            public void Create<T>(Action<T> aCallback, CancellationToken aCancellationToken)
            {
                iThread.Schedule(() => { if (this is T proxy && !aCancellationToken.IsCancellationRequested) aCallback(proxy); });
            }

            public Task SetAssociated(string aBearerToken, bool aAssociated)
            {
                iThread.Schedule(() => AssociationStatus.Update(aAssociated ? "Associated" : "NotAssociated"));
                return Task.CompletedTask;
            }
        }

        // The account's players merged with those on the network: 1001 (associated, on the network),
        // 2002 (on the network only, not associated), 4242 (in the account only).
        private async Task<(AssociatedDevicesPoller, AssociatedDevicesWatcher)> AccountAndNetwork()
        {
            await SignIn();
            AssociatedDevicesPoller poller = null;
            AssociatedDevicesWatcher watcher = null;
            iThread.Execute(() =>
            {
                var products = new WatchableUnordered<IProxyProduct>(iThread);
                products.Add(new Player(iThread, "1001", "Associated"));
                products.Add(new Player(iThread, "2002", "NotAssociated"));
                poller = new AssociatedDevicesPoller(iThread, iHttp, iAuthentication, iServer.Url("api.vendor.example"), iLog);
                watcher = new AssociatedDevicesWatcher(iThread, products, poller.Devices, iAuthentication.Status, iLog);
            });
            return (poller, watcher);
        }

        private ECloudAssociationState? State(AssociatedDevicesWatcher aWatcher, string aProductId)
        {
            return aWatcher.Devices.Value.FirstOrDefault(d => d.ProductId == aProductId)?.AssociationState.Value;
        }

        [Fact]
        public async Task WatcherShowsTheAccountsPlayersAndThoseOnTheNetwork()
        {
            var (poller, watcher) = await AccountAndNetwork();

            await Until(() => State(watcher, "1001") == (ECloudAssociationState.Associated | ECloudAssociationState.ToCurrentUser) &&
                              State(watcher, "2002") == ECloudAssociationState.NotAssociated &&
                              State(watcher, "4242") == ECloudAssociationState.NotPresent);
            Assert.True(OnThread(() => State(watcher, "1001").Value.IsAssociatedWithCurrentUser() && !State(watcher, "4242").Value.IsDeviceAvailable()));

            iThread.Execute(() => { watcher.Dispose(); poller.Dispose(); });
        }

        [Fact]
        public async Task AssociatingAPlayerAndDisassociatingThroughTheAccountChangeWhatTheAppShows()
        {
            var (poller, watcher) = await AccountAndNetwork();
            await Until(() => State(watcher, "2002") == ECloudAssociationState.NotAssociated && State(watcher, "4242") != null);

            await OnThread(() => watcher.Devices.Value.First(d => d.ProductId == "2002")).Associate();
            await Until(() => State(watcher, "2002").Value.IsAssociatedWithCurrentUser());

            await OnThread(() => watcher.Devices.Value.First(d => d.ProductId == "4242")).Disassociate();
            poller.CheckNow();
            await Until(() => State(watcher, "4242") == null && poller.Devices.Value.All(d => d.SerialNumber != "4242"));

            iThread.Execute(() => { watcher.Dispose(); poller.Dispose(); });
        }
    }
}
