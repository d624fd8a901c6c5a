/*
 * Builds the app's streaming services for a room in a RoomsNetwork. Player p1 in the Lounge offers
 * credentials, OAuth and cloud services and reaches the test's InternetServer. Make builds each
 * service on the network's watchable thread and records it in iOwned. Dispose then disposes
 * everything recorded, in reverse, on that thread, followed by the network, the settings, the
 * server and the temp folder. The Until helpers block until an observable yields a wanted value.
 * The tests cover sign-in and sign-out for several services, refused logins, unsupported and
 * disabled states, a saved TIDAL login, and radio association.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading.Tasks;
using AppTests.Rooms;
using AppTests.Tidal;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.TuneIn.MediaEndpoint;
using CyreTro.Xen;
using Internet;
using Ralvivel;
using StreamingService;
using StreamingService.OAuth;
using StreamingService.Ralvivel;
using Xunit;

namespace AppTests.StreamingServices
{
    /// <summary>
    /// The streaming services as the app builds them for the current room: a stand-in player in the
    /// room (credentials, OAuth and cloud services) and the web services on the Internet stand-in.
    /// </summary>
    public class StreamingServiceTests : IDisposable
    {
        private readonly InternetServer iServer = new InternetServer();
        private readonly RoomsNetwork iNetwork = new RoomsNetwork();
        private readonly IHttpClientFactory iHttp;
        /// <summary>
        /// A unique folder per test instance, holding settings files. It is deleted recursively in
        /// Dispose.
        /// </summary>
        private readonly string iDir = Path.Combine(Path.GetTempPath(), "h15-streaming-" + Guid.NewGuid().ToString("N"));
        private readonly peldevioSettings.Settings iSettings;
        /// <summary>
        /// Backs OAuthTokenSecureStorage, so tokens saved by one registry can be read by a later
        /// one on the same folder.
        /// </summary>
        private readonly peldevioSettings.SecureSettings iSecureSettings;
        /// <summary>
        /// Everything a test creates that must be disposed. Make and Own add to it.
        /// </summary>
        private readonly List<IDisposable> iOwned = new List<IDisposable>();

        public StreamingServiceTests()
        {
            iHttp = new HttpClientFactory(new InternetMessageHandlerFactory(iServer));
            var fileSystem = new FileSystem(iDir);
            iSettings = new peldevioSettings.Settings(fileSystem, iNetwork.Log, 100);
            iSecureSettings = new peldevioSettings.SecureSettings(iSettings, fileSystem);
            // Adds player p1 to the Lounge with the listed services. It points p1's internet at
            // the server, and the script ends with wait.
            iNetwork.Run("network add player p1 Lounge Player\n" +
                "network p1 attributes Info Time Volume ConfigApp Credentials OAuth ralvivel deezer ralvivel.radios belbetix:Cloud\n" +
                "network p1 internet " + iServer.BaseUrl + "\nwait");
        }

        public void Dispose()
        {
            // Services are disposed on the watchable thread, where they watch the room.
            iOwned.Reverse();
            // Reverse turns the list around in place, so later items go first. In the TIDAL test,
            // Registry() records the registry before Make records the service, so the service is
            // disposed before the registry.
            iNetwork.Do(() => iOwned.ForEach(o => o.Dispose()));
            iNetwork.Dispose();
            iSettings.Dispose();
            iServer.Dispose();
            Directory.Delete(iDir, true);
        }

        private IObservable<IStandardRoom> Room(string aName = "Lounge")
        {
            // A single-value observable of the named room, as the service factories take it.
            return Observable.Return(iNetwork.Room(aName));
        }

        /// <summary>
        /// Services are made on the watchable thread, where the room's watchables are read.
        /// </summary>
        private IOwnedStreamingService Make(Func<IOwnedStreamingService> aCreate)
        {
            // iNetwork.Read runs aCreate on the watchable thread and returns its result, which is
            // then recorded for disposal.
            return Own(iNetwork.Read(aCreate));
        }

        private T Own<T>(T aOwned) where T : IDisposable
        {
            iOwned.Add(aOwned);
            return aOwned;
        }

        private static T Until<T>(IObservable<T> aObservable, Func<T, bool> aCondition)
        {
            // Blocks until the first value that meets aCondition. FirstAsync fails if the
            // observable completes without one.
            return SessionQueries.Wait(aObservable.FirstAsync(aCondition).ToTask());
        }

        private static StreamingServiceStateCollection Until(IOwnedStreamingService aService, EStreamingServiceState aState)
        {
            return Until(aService.CombinedState, s => s.State == aState);
        }

        private IPasswordCredentials PlayerCredentials(string aServiceId)
        {
            var done = new TaskCompletionSource<ICredentials>();
            // Builds a credentials proxy for aServiceId on the Lounge's first source group and
            // takes its current credentials. The result is cast to IPasswordCredentials.
            iNetwork.Do(() => iNetwork.Room("Lounge").Sources.Value.First().Group.CredentialsService.Create(aServiceId, s => done.SetResult(s.Credentials.Value)));
            return (IPasswordCredentials)SessionQueries.Wait(done.Task);
        }

        private string[] PlayerTokens()
        {
            // Single() requires exactly one OAuth service on the player. The method returns the
            // ids of its tokens.
            return iNetwork.Read(() => iNetwork.Room("Lounge").Sources.Value.First().Group.OAuthService.ServiceStatus.Value.Services.Single().Tokens.Select(t => t.Id).ToArray());
        }

        /// <summary>
        /// Waits for the login page state, logs in, waits for Available, then waits for a non-null
        /// endpoint.
        /// </summary>
        private static async Task<IProxyMediaEndpoint> SignIn(IOwnedStreamingService aService, string aUser, string aPassword)
        {
            Until(aService, EStreamingServiceState.UPLogin);
            Assert.True(await aService.UsernamePasswordHandler.Login(aUser, aPassword));
            Until(aService, EStreamingServiceState.Available);
            return Until(aService.Endpoint, e => e != null);
        }

        private OAuthTokenRegistry Registry()
        {
            var registry = new OAuthTokenRegistry(new OAuthTokenSecureStorage(iSecureSettings), iNetwork.Log);
            // Recorded so the registry is disposed with the test.
            Own(Disposable.Create(registry.Dispose));
            return registry;
        }

        private OAuthFactory OAuth(OAuthTokenRegistry aRegistry)
        {
            var factory = new OAuthFactory(iNetwork.Log, iNetwork.Network, aRegistry, false);
            factory.PopulateWithServices(iHttp, iNetwork.Log);
            return factory;
        }

        private IOwnedStreamingService Tidal(OAuthFactory aFactory)
        {
            // Texts.Of gives TIDAL texts that are each their own property name.
            return Make(() => StreamingServiceTidal.Create(iNetwork.Log, iNetwork.Network, aFactory, iHttp, false, l => Texts.Of<CyreTro.Tidal.MediaEndpoint.ILocalisation>(), Room()));
        }

        /// <summary>
        /// The user signs in on the login page; the page's redirect completes the login.
        /// </summary>
        private async Task<OAuthTokenDetails> WebSignIn(Func<string> aLoginUrl, Func<Uri, RedirectUrlDetails> aParseRedirect)
        {
            // Posts the password to the login URL. The redirect's Location is then parsed, and
            // awaiting CompletionCallback yields the saved token details.
            var redirect = await TidalClientTests.SignIn(iServer, aLoginUrl(), TidalClientTests.kPassword);
            var details = aParseRedirect(redirect.Headers.Location);
            Assert.True(details.Success);
            return await details.CompletionCallback;
        }

        [Fact]
        public async Task QobuzSignsInOnThePlayerBrowsesWithItsTokenAndSignsOut()
        {
            var qobuz = Make(() => StreamingServiceQobuz.Create(iNetwork.Log, iNetwork.Network, null, iHttp, false, l => Texts.Of<CyreTro.Qobuz.MediaEndpoint.ILocalisation>(), Room()));
            var endpoint = await SignIn(qobuz, "qobuzfan", "hires24");
            string[] tabs = null;
            endpoint.FetchTabs(t => tabs = t.ToArray(), new[] { "en" });
            var session = endpoint.Session(iNetwork.Thread);
            // Tabs are "name,id", so tabs[2] gives the tag id, which is looked up in
            // iNetwork.Tags. The first list title reads "FavouriteAlbums" because Texts returns
            // property names.
            var lists = session.Query(iNetwork.Thread, done => session.List(iNetwork.Tags[uint.Parse(tabs[2].Split(',')[1])], done)).Read(0, 1);
            Assert.Equal("FavouriteAlbums", lists[0][iNetwork.Tags.Container.Title].Value);
            iNetwork.Do(session.Dispose);

            await qobuz.Logout();
            // After logout the login state leaves LoggedIn and lands on NoDetails. The player's
            // credentials are cleared: empty user name, no password, empty data.
            Assert.Equal(EUsernamePasswordLoginState.NoDetails, Until(qobuz.UsernamePasswordLoginState, s => s != EUsernamePasswordLoginState.LoggedIn));
            Until(qobuz, EStreamingServiceState.UPLogin);
            var credentials = PlayerCredentials(StreamingServiceQobuz.kServiceId);
            Assert.Equal(new object[] { string.Empty, false, string.Empty }, new object[] { credentials.Username, credentials.Password, credentials.Data });
        }

        [Fact]
        public async Task TuneInSignsInWithTheUserOnTheEndpointAndTheRadioPresetsFollowTheAccount()
        {
            // The two callbacks set the radio preset user on the Lounge, with true on login and
            // false on logout.
            var tuneIn = Make(() => StreamingServiceTuneIn.Create(iNetwork.Log, iNetwork.Network, null, iHttp, false,
                user => StreamingServiceTuneIn.SetRadioPresetNameOn(iNetwork.Room("Lounge"), true, user),
                user => StreamingServiceTuneIn.SetRadioPresetNameOn(iNetwork.Room("Lounge"), false, user), Room()));
            var endpoint = await SignIn(tuneIn, "radiofan", "fm1049");
            Assert.Equal("radiofan", ((IFavouritingRequiresAuthenticationEndpoint)endpoint).Username);
            // Login writes the user into the player's RadioTuneInUserName. Logout later sets it to
            // "defaultpresetsuser".
            Assert.Equal("radiofan", await ConfigValue("RadioTuneInUserName"));

            await tuneIn.Logout();
            Until(tuneIn, EStreamingServiceState.UPLogin);
            Assert.Equal("defaultpresetsuser", await ConfigValue("RadioTuneInUserName"));
        }

        private Task<string> ConfigValue(string aKey)
        {
            var done = new TaskCompletionSource<string>();
            // Reads a config value through an IProxyConfigApp on the Lounge's first source device.
            // t.Result rethrows if GetValue failed.
            iNetwork.Do(() => iNetwork.Room("Lounge").Sources.Value.First().Device.Create<IProxyConfigApp>(p => p.GetValue(aKey).ContinueWith(t => done.SetResult(t.Result)), default));
            return done.Task;
        }

        [Fact]
        public async Task CalmRadioSignsInOnThePlayerAndCreatesItsEndpoint()
        {
            // The localisation callback returns null.
            var calmRadio = Make(() => StreamingServiceCalmRadio.Create(iNetwork.Log, iNetwork.Network, null, iHttp, false, l => null, Room()));
            Assert.NotNull(await SignIn(calmRadio, "calmlistener", "serenity"));
            Assert.Equal("Logged in as calmlistener", Until(calmRadio, EStreamingServiceState.Available).StatusMessage);
        }

        [Fact]
        public async Task WrongPasswordIsRefusedByTheServiceOrByThePlayerAndNoConnectionIsALoginError()
        {
            var qobuz = Make(() => StreamingServiceQobuz.Create(iNetwork.Log, iNetwork.Network, null, iHttp, false, l => Texts.Of<CyreTro.Qobuz.MediaEndpoint.ILocalisation>(), Room()));
            Until(qobuz, EStreamingServiceState.UPLogin);
            // Verified first: refused on the web, never handed to the player.
            Assert.False(await qobuz.UsernamePasswordHandler.Login("qobuzfan", "wrong"));
            Until(qobuz.CombinedState, s => s.State == EStreamingServiceState.UPLogin && s.StatusMessage == "Invalid username and password combination");
            Assert.Equal(string.Empty, PlayerCredentials(StreamingServiceQobuz.kServiceId).Username);

            // Not verified: the player's log-in is refused and it reports the service's status.
            await qobuz.UsernamePasswordHandler.Login("qobuzfan", "wrong", false);
            Until(qobuz.UsernamePasswordLoginState, s => s == EUsernamePasswordLoginState.InvalidDetails);
            Assert.Contains("401", PlayerCredentials(StreamingServiceQobuz.kServiceId).Status);

            // A player that cannot reach the service reports a login error.
            iNetwork.Run("network p1 internet none");
            await qobuz.UsernamePasswordHandler.Login("qobuzfan", "hires24", false);
            Until(qobuz, EStreamingServiceState.UPLoginError);
        }

        [Fact]
        public void ServiceIsDisabledOnThePlayerOrUnsupportedWithoutItsCredentialsService()
        {
            // p2 is added to the Study with no services, so a Qobuz service for that room ends as
            // Unsupported.
            iNetwork.Run("network add player p2 Study Player\nwait");
            var study = Make(() => StreamingServiceQobuz.Create(iNetwork.Log, iNetwork.Network, null, iHttp, false, l => null, Room("Study")));
            var lounge = Make(() => StreamingServiceQobuz.Create(iNetwork.Log, iNetwork.Network, null, iHttp, false, l => null, Room()));
            Until(study, EStreamingServiceState.Unsupported);
            Until(lounge, EStreamingServiceState.UPLogin);
            // Disabling the credentials entry on p1 moves the Lounge service to Disabled. Enabling
            // it returns the service to UPLogin.
            iNetwork.Run("network p1 credentials qobuz.com enabled false");
            Until(lounge, EStreamingServiceState.Disabled);
            iNetwork.Run("network p1 credentials qobuz.com enabled true");
            Until(lounge, EStreamingServiceState.UPLogin);
        }

        [Fact]
        public async Task TidalSignsInOnTheWebHandsTheTokenToThePlayerAndSignsOut()
        {
            var registry = Registry();
            var tidal = Tidal(OAuth(registry));
            Until(tidal, EStreamingServiceState.OAuthLogin);
            var token = await WebSignIn(tidal.OAuthHandler.GetLoginUrl, tidal.OAuthHandler.TryParseRedirectUrl);
            Until(tidal, EStreamingServiceState.Available);
            Assert.NotNull(Until(tidal.Endpoint, e => e != null));
            Assert.Equal(TidalClientTests.kUser, Until(tidal.CurrentUsername, u => !string.IsNullOrEmpty(u)));
            // After web sign-in the player holds one token, whose id is the web token id followed
            // by ":KZ".
            Assert.Equal(new[] { token.TokenId + ":KZ" }, PlayerTokens());

            await tidal.Logout();
            Until(tidal, EStreamingServiceState.OAuthLogin);
            Assert.Empty(PlayerTokens());
            // Logout removes the token from the player and from the registry. Until with t => true
            // takes the registry's first value.
            Assert.Empty(Until(registry.AvailableTokens(StreamingServiceTidal.kServiceId), t => true));
        }

        [Fact]
        public async Task SavedTidalLoginIsKeptWhenTheRegistryIsDisposedAndSignsInAgain()
        {
            // This registry is not recorded in iOwned. It is disposed explicitly once the login
            // has saved a token.
            var registry = new OAuthTokenRegistry(new OAuthTokenSecureStorage(iSecureSettings), iNetwork.Log);
            using (var login = OAuth(registry).CreateLogin(StreamingServiceTidal.kServiceId))
            {
                await WebSignIn(login.GetLoginUrl, login.TryParseRedirectUrl);
            }
            registry.Dispose();

            // A new registry reads the saved token, so the service reaches Available without an
            // OAuth login page.
            var tidal = Tidal(OAuth(Registry()));
            Until(tidal, EStreamingServiceState.Available);
            Assert.NotNull(Until(tidal.Endpoint, e => e != null));
            Assert.Equal(TidalClientTests.kUser, Until(tidal.CurrentUsername, u => !string.IsNullOrEmpty(u)));
        }

        [Fact]
        public async Task DeezerAndInternetRadioBuildTheirCatalogueClientsForThePlayer()
        {
            var description = new RalvivelDeviceDescription("install-1", "Kazoo", "4.1.0", new[] { "en" });
            var playlists = new MediaEndpointPlaylistManager();
            var deezer = Make(() => StreamingServiceDeezer.Create(iNetwork.Log, iNetwork.Network, RalvivelRestApiFactory.CreateProductionApi(iNetwork.Log, iHttp, description),
                playlists, false, u => { }, Room()));
            // The radio's API factory takes an id. The station URI below ends with
            // deviceId=account-7, the account given by the cloud command.
            var radio = Make(() => StreamingServiceRalvivelRadio.Create(iNetwork.Log, iNetwork.Network,
                id => RalvivelRestApiFactory.CreateProductionApi(iNetwork.Log, iHttp, new RalvivelDeviceDescription(id, "Kazoo", "4.1.0", new[] { "en" })), playlists, false, Room()));
            // The radio stays NotAssociated until p1's cloud reports an association.
            Until(radio, EStreamingServiceState.NotAssociated);
            iNetwork.Run("network p1 cloud Associated account-7");
            Until(radio, EStreamingServiceState.Available);
            var endpoint = Until(radio.Endpoint, e => e != null);
            var session = endpoint.Session(iNetwork.Thread);
            var station = session.Query(iNetwork.Thread, done => session.Match(iNetwork.Tags.Radio.Station, "jazz", done)).Read(0, 1).Single();
            Assert.EndsWith("deviceId=account-7", station[iNetwork.Tags.Audio.Uri].Value);
            iNetwork.Do(session.Dispose);

            // Deezer signs in through the same username and password flow as the other services.
            Assert.NotNull(await SignIn(deezer, "listener@example.com", "harbour"));
        }
    }

    /// <summary>
    /// A service's texts: each is its own name.
    /// </summary>
    public class Texts : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create needs T to be an interface. Every member call on the proxy goes to
        /// Invoke.
        /// </summary>
        public static T Of<T>()
        {
            return DispatchProxy.Create<T, Texts>();
        }

        protected override object Invoke(MethodInfo aMethod, object[] aArgs)
        {
            // Property getters arrive as methods named get_Name, so removing "get_" returns the
            // property's name, e.g. FavouriteAlbums. Every call returns a string.
            return aMethod.Name.Replace("get_", string.Empty);
        }
    }
}
