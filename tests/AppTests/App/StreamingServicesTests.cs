using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using AppTests.Rooms;
using AppTests.Tidal;
using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using StreamingService;
using Xunit;

namespace AppTests.App
{
    /// <summary>
    /// The streaming services as a user reaches them: a stand-in player with the credentials, OAuth
    /// and cloud services that reaches the Internet stand-in, the service's tile chosen on the main
    /// screen, then the screens the tile shows.
    /// </summary>
    public class StreamingServicesTests
    {
        private static KazooViewModel Start(AppRun aRun, string aAttributes = "ConfigApp Credentials OAuth Cloud")
        {
            var main = aRun.Shown<KazooViewModel>();
            // the main screen's view is on screen (the host draws no views)
            aRun.On(() => main.Resume());
            aRun.Mock("network add player p1 Lounge Player\n" +
                "network p1 attributes Info Time Volume Sender Pins Debug " + aAttributes + "\n" +
                "network p1 internet " + aRun.Internet.BaseUrl + "\nwait");
            aRun.Until(() => main.RoomNameAndListenerCount == "Lounge", "Lounge current");
            return main;
        }

        private static void Choose(AppRun aRun, KazooViewModel aMain, string aTile)
        {
            aRun.Until(() => aMain.Tiles.Any(t => t.Tile.SettingsId == aTile && ((IBrowsableTile)t.Tile).Enabled.Value), aTile + " tile");
            aRun.On(() => aMain.CommandSet.Execute(aMain.Tiles.First(t => t.Tile.SettingsId == aTile)));
        }

        // Signs in on the sign-in screen the tile shows, with a user name and password.
        private static void SignIn(AppRun aRun, string aUser, string aPassword)
        {
            var login = aRun.Shown<LoginViewModel>();
            aRun.Until(() => login.IsUsernamePasswordLogin, "user name and password asked");
            aRun.On(() =>
            {
                login.Username = aUser;
                login.Password = aPassword;
                login.CommandLogin.Execute(null);
            });
        }

        // Signs out on the service's account page, opened from the main screen.
        private static void SignOut(AppRun aRun, KazooViewModel aMain, string aAccount)
        {
            aRun.Until(() => aMain.HasLogout, "sign-out offered");
            aRun.On(() => aMain.CommandLogout.Execute(null));
            var account = aRun.Shown<StreamingServiceSettingsViewModel>();
            aRun.Until(() => account.Account == aAccount, "account shown");
            aRun.On(() => account.CommandLogout.Execute(null));
        }

        private static string Title(AppRun aRun, IMediaDatum aDatum)
        {
            var tags = aRun.Model.TagManager;
            return (aDatum[tags.Audio.Title] ?? aDatum[tags.Container.Title] ?? aDatum[tags.Audio.AlbumTitle] ?? aDatum[tags.Playlist.Title])?.Value;
        }

        // The titles of a list screen's items, once its snapshot's pages have arrived.
        private static string[] Titles(AppRun aRun, ISnapshotViewModel<IMediaDatum> aList)
        {
            return BrowseTests.Items(aRun, aList).Select(i => Title(aRun, i)).ToArray();
        }

        // A service screen's tab chosen, its view on screen.
        private static MyMusicListViewModel Tab(AppRun aRun, TabbedViewModelBase<NavigationParameters> aScreen, string aTitle)
        {
            aRun.Until(() => aScreen.Tabs.Any(t => t.Title == aTitle), aTitle + " tab");
            var tab = (MyMusicListViewModel)aRun.On(() => aScreen.Tabs.Single(t => t.Title == aTitle));
            aRun.On(() =>
            {
                aScreen.Select(tab);
                tab.Resume();
            });
            return tab;
        }

        // An item of a list tapped: the screen it opens, its view on screen.
        private static MediaEndpointViewModel<MediaEndpointNavigationParameters> Open<T>(AppRun aRun, MediaEndpointViewModel<T> aList, string aTitle)
            where T : MediaEndpointNavigationParameters
        {
            var item = BrowseTests.Items(aRun, aList).Single(i => Title(aRun, i) == aTitle);
            var before = aRun.Host.Presenter.Shown;
            aRun.On(() => aList.CommandSet.Execute(item));
            var opened = aRun.Shown<MediaEndpointViewModel<MediaEndpointNavigationParameters>>(v => !before.Contains(v));
            aRun.On(() => opened.Resume());
            return opened;
        }

        private static void Favourite<T>(AppRun aRun, MediaEndpointViewModel<T> aList, string aTitle, EActions aAction = EActions.EA_Favourite) where T : MediaEndpointNavigationParameters
        {
            var item = BrowseTests.Items(aRun, aList).Single(i => Title(aRun, i) == aTitle);
            aRun.On(() => aList.ExecuteCommand(aAction, new[] { item }));
        }

        private static bool Favourited(AppRun aRun, ISnapshotViewModel<IMediaDatum> aList, string aTitle)
        {
            return aRun.On(() => aRun.Model.FavouritesManager.IsFavourited(aList.Snapshot.Single(i => Title(aRun, i) == aTitle)));
        }

        // The player's group in the current room, as the services find it.
        private static ITopologyGroup Player(AppRun aRun)
        {
            return aRun.Model.Room.Value.Room.Sources.Value.First().Group;
        }

        // What the player's credentials service keeps for a service.
        private static IPasswordCredentials PlayerCredentials(AppRun aRun, string aServiceId)
        {
            var read = new TaskCompletionSource<ICredentials>();
            aRun.On(() => Player(aRun).CredentialsService.Create(aServiceId, s => read.TrySetResult(s.Credentials.Value)));
            Assert.True(read.Task.Wait(10000), "player's credentials read");
            return (IPasswordCredentials)read.Task.Result;
        }

        // A19: the TIDAL tile asks to sign in on the web; the sign-in page's redirect hands the token
        // to the player and the tabs are shown, My TIDAL with the favourites; signing out on the
        // account page takes the token back and asks to sign in again.
        [Fact]
        public void TidalSignsInOnTheWebBrowsesTabsAndFavouritesAndSignsOut()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                Choose(run, main, "TIDAL");
                var login = run.Shown<LoginViewModel>();
                run.Until(() => login.IsOAuthLogin && login.CanLogin, "web sign-in offered");
                run.On(() => login.CommandLogin.Execute(null));
                var web = run.Shown<OAuthLoginViewModel>();
                Assert.Equal("Login with TIDAL", run.On(() => web.LoginTitle));
                var page = TidalClientTests.SignIn(run.Internet, run.On(() => web.LoginUrl), TidalClientTests.kPassword).Result;
                Assert.True(run.On(() => web.Finish(page.Headers.Location)));

                var tidal = run.Shown<TidalViewModel>();
                run.Until(() => Player(run).OAuthService.ServiceStatus.Value.Services.Single().Tokens.Any(), "token on the player");
                run.Until(() => tidal.Tabs.Select(t => t.Title).SequenceEqual(new[] { "What's new", "TIDAL Rising", "Genres", "Playlists", "My TIDAL" }), "tabs");
                var mine = Tab(run, tidal, "My TIDAL");
                var albums = Open(run, mine, "Favourite albums");
                Assert.Equal(new[] { "Tidelines" }, Titles(run, albums));
                Assert.True(Favourited(run, albums, "Tidelines"));

                SignOut(run, main, TidalClientTests.kUser);
                run.Shown<LoginViewModel>(l => l != login);
                run.Until(() => !Player(run).OAuthService.ServiceStatus.Value.Services.Single().Tokens.Any(), "token taken back");
            }
        }

        // A20: Qobuz signs in with user name and password (kept by the player); the tabs give its
        // picks, the purchases and My Qobuz with the favourites and the user's playlists; a purchased
        // album favourited joins the favourites; signing out clears the player's credentials.
        [Fact]
        public void QobuzSignsInBrowsesPurchasesFavouritesAndPlaylistsAndSignsOut()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                Choose(run, main, "Qobuz");
                SignIn(run, "qobuzfan", "hires24");
                var qobuz = run.Shown<QobuzViewModel>();
                run.Until(() => qobuz.Tabs.Select(t => t.Title).SequenceEqual(new[] { "Discover", "Purchased", "My Qobuz" }), "tabs");
                Assert.Equal("qobuzfan", PlayerCredentials(run, "qobuz.com").Username);

                var purchased = Open(run, Tab(run, qobuz, "Purchased"), "Purchased albums");
                Assert.Equal(new[] { "Blue Harbour" }, Titles(run, purchased));
                Favourite(run, purchased, "Blue Harbour");
                run.Until(() => Favourited(run, purchased, "Blue Harbour"), "favourited");
                var mine = Tab(run, qobuz, "My Qobuz");
                Assert.Equal(new[] { "Favourite albums", "Favourite artists", "Favourite tracks", "My playlists" }, Titles(run, mine));
                Assert.Equal(new[] { "Blue Harbour", "Northern Lights" }, Titles(run, Open(run, mine, "Favourite albums")).OrderBy(t => t));
                Assert.Equal(new[] { "My Mix" }, Titles(run, Open(run, mine, "My playlists")));

                SignOut(run, main, "qobuzfan");
                run.Shown<LoginViewModel>();
                Assert.Equal(string.Empty, PlayerCredentials(run, "qobuz.com").Username);
            }
        }

        // A21: TuneIn signs in and browses; favouriting a station first asks for the password (a
        // wrong one is refused), then makes it a preset of the account; signing out asks to sign
        // in again.
        [Fact]
        public void TuneInSignsInBrowsesAndMakesPresetsAfterThePasswordPrompt()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                Choose(run, main, "TuneIn");
                SignIn(run, "radiofan", "fm1049");
                var tunein = run.Shown<MyMusicTrackViewModel>();
                run.On(() => tunein.Resume());
                Assert.Equal(new[] { "Presets", "Local Radio", "Music", "Talk", "Trending on TuneIn" }, Titles(run, tunein));
                var stations = Open(run, Open(run, tunein, "Local Radio"), "Stations");
                Assert.Equal(new[] { "Harbour FM", "Radio Northlight" }, Titles(run, stations));
                Assert.True(Favourited(run, stations, "Radio Northlight"));

                Favourite(run, stations, "Harbour FM");
                var prompt = run.Shown<TuneInPasswordViewModel>();
                Assert.Equal("radiofan", run.On(() => prompt.Username));
                run.On(() => prompt.Password = "wrong");
                run.On(() => prompt.CommandLogin.Execute(null));
                run.Until(() => prompt.PasswordVerificationFailed && !prompt.CanLogin, "wrong password refused");
                run.On(() => prompt.Password = "fm1049");
                run.On(() => prompt.CommandLogin.Execute(null));
                run.Until(() => !run.Host.Presenter.Shown.Contains(prompt), "prompt closed");
                Favourite(run, stations, "Harbour FM");
                run.Until(() => Favourited(run, stations, "Harbour FM"), "preset made");

                SignOut(run, main, "radiofan");
                run.Shown<LoginViewModel>();
            }
        }

        // A22: Calm Radio signs in; its categories list their channels; a channel favourited joins
        // the favourites of My Calm Radio, and unfavourited is told as removed; signing out asks to
        // sign in again.
        [Fact]
        public void CalmRadioSignsInBrowsesCategoriesAndChannelsAndFavourites()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                Choose(run, main, "CalmRadio");
                SignIn(run, "calmlistener", "serenity");
                var calm = run.Shown<CalmRadioViewModel>();
                run.Until(() => calm.Tabs.Select(t => t.Title).SequenceEqual(new[] { "Categories", "My Calm Radio" }), "tabs");
                var categories = Tab(run, calm, "Categories");
                Assert.Equal(new[] { "Ambient", "Baroque", "Nature", "Piano" }, Titles(run, categories));
                var baroque = Open(run, categories, "Baroque");
                Assert.Equal(new[] { "Bach", "Handel", "Vivaldi" }, Titles(run, baroque));
                Favourite(run, baroque, "Handel");
                run.Until(() => Favourited(run, baroque, "Handel"), "favourited");
                // the screen chosen again lists the favourites anew
                Choose(run, main, "TuneIn");
                Choose(run, main, "CalmRadio");
                var again = run.Shown<CalmRadioViewModel>(v => v != calm);
                var mine = Tab(run, again, "My Calm Radio");
                Assert.Equal(new[] { "Bach", "Handel" }, Titles(run, mine));
                var notices = new List<MessageNotification>();
                using (Mvx.Resolve<IMvxMessenger>().Subscribe<MessageNotification>(m => { lock (notices) notices.Add(m); }))
                {
                    Favourite(run, mine, "Handel", EActions.EA_UnFavourite);
                    run.Until(() => { lock (notices) return notices.Any(); }, "notice");
                    Assert.Equal(EMessageNotification.RemovedFromFavourites, notices.Single().Message);
                }

                SignOut(run, main, "calmlistener");
                run.Shown<LoginViewModel>();
            }
        }

        // The screen the main screen shows last, once it is of type T.
        private static T Showing<T>(AppRun aRun) where T : class
        {
            aRun.Until(() => aRun.Host.Presenter.Shown.LastOrDefault() is T, typeof(T).Name + " showing");
            return (T)(object)aRun.Host.Presenter.Shown.Last();
        }

        // A23: the Qobuz tile shows the service's state: unsupported by a player without the
        // credentials service, disabled on the player, a login error (with retry) when the player
        // cannot reach the service, and busy while the room is gone.
        [Fact]
        public void TheTileShowsUnsupportedDisabledErrorWithRetryAndBusy()
        {
            using (var run = new AppRun())
            {
                var main = Start(run, "ConfigApp");
                Choose(run, main, "Qobuz");
                var unsupported = Showing<UnsupportedViewModel>(run);
                Assert.Equal("Qobuz needs Davaar 29", run.On(() => unsupported.ServiceName + " needs " + unsupported.SupportedFirmware));

                run.Mock("network p1 attributes Info Time Volume Sender Pins Debug ConfigApp Credentials\nnetwork p1 credentials qobuz.com enabled false\nwait");
                Assert.Equal("Qobuz", run.On(() => Showing<DisabledViewModel>(run).ServiceName));

                run.Mock("network p1 credentials qobuz.com enabled true\nnetwork p1 internet none\nwait");
                SignIn(run, "qobuzfan", "hires24");
                var error = Showing<ErrorViewModel>(run);
                Assert.StartsWith("Login error", run.On(() => error.Status));
                run.Mock("network p1 internet " + run.Internet.BaseUrl + "\nwait");
                run.On(() => error.CommandRetry.Execute(null));
                Showing<QobuzViewModel>(run);

                run.Mock("network remove p1\nwait");
                var busy = Showing<BusyViewModel>(run);
                run.Until(() => busy.BusyState.HasFlag(EBusyState.SelectedRoomUnavailable), "room unavailable");
            }
        }

        // A24: Deezer and internet radio are built with the other services but have no tiles; Deezer
        // signs in at the catalogue service, and its album favourited and unfavourited through the
        // app's favourites manager joins and leaves the catalogue's favourites; internet radio, once
        // the player is associated with a cloud account, browses the catalogue's stations for that account.
        [Fact]
        public void DeezerAndInternetRadioAreBuiltAndReachTheCatalogue()
        {
            using (var run = new AppRun())
            {
                var main = Start(run, "Credentials ralvivel deezer ralvivel.radios belbetix:Cloud");
                Assert.DoesNotContain(run.On(() => main.Tiles.Select(t => t.Tile.SettingsId).ToList()), id => id == "Deezer" || id == "ralvivel Radio");
                var deezer = run.Model.Deezer;
                var radio = run.Model.RalvivelRadio;
                SessionQueries.Wait(deezer.CombinedState.FirstAsync(s => s.State == EStreamingServiceState.UPLogin).ToTask());
                Assert.True(SessionQueries.Wait(deezer.UsernamePasswordHandler.Login("listener@example.com", "harbour")));
                run.Until(() => run.Model.MediaEndpointManager.MediaEndpoint(MediaEndpointManager.kDeezer).Value.Value != null, "Deezer endpoint");
                var thread = run.Model.WatchableThread;
                var tags = run.Model.TagManager;
                var deezerSession = run.On(() => run.Model.MediaEndpointManager.MediaEndpoint(MediaEndpointManager.kDeezer).Value.Value).Session(thread);
                IMediaDatum[] Open(string aTitle)
                {
                    var root = deezerSession.Query(thread, done => deezerSession.List(tags.Browse.Link, done));
                    var container = root.Read(0, root.Total).Single(d => d[tags.Container.Title]?.Value == aTitle);
                    var items = deezerSession.Query(thread, done => deezerSession.Browse(container, done));
                    return items.Read(0, items.Total);
                }
                void Favourite(IMediaDatum aAlbum, bool aState)
                {
                    var toggled = new TaskCompletionSource<bool>();
                    run.On(() => run.Model.FavouritesManager.SetFavourited(aAlbum, aState, () => toggled.TrySetResult(true)));
                    SessionQueries.Wait(toggled.Task);
                    Assert.Equal(aState, run.On(() => run.Model.FavouritesManager.IsFavourited(aAlbum)));
                }
                var album = Open("New releases").Single(d => d[tags.Audio.AlbumTitle].Value == "Harbour Lights");
                Assert.True(run.On(() => run.Model.FavouritesManager.CanFavourite(album)));
                Favourite(album, true);
                Assert.Equal(new[] { "Night Ferry", "Harbour Lights" }, Open("Favourites").Select(d => d[tags.Audio.AlbumTitle].Value));
                Favourite(album, false);
                Assert.Equal(new[] { "Night Ferry" }, Open("Favourites").Select(d => d[tags.Audio.AlbumTitle].Value));
                run.On(deezerSession.Dispose);

                SessionQueries.Wait(radio.CombinedState.FirstAsync(s => s.State == EStreamingServiceState.NotAssociated).ToTask());
                run.Mock("network p1 cloud Associated account-7\nwait");
                run.Until(() => run.Model.MediaEndpointManager.MediaEndpoint(MediaEndpointManager.kRalvivelRadio).Value.Value != null, "radio endpoint");
                var endpoint = run.On(() => run.Model.MediaEndpointManager.MediaEndpoint(MediaEndpointManager.kRalvivelRadio).Value.Value);
                var session = endpoint.Session(thread);
                var station = session.Query(thread, done => session.Match(tags.Radio.Station, "jazz", done)).Read(0, 1).Single();
                Assert.EndsWith("deviceId=account-7", station[tags.Audio.Uri].Value);
                run.On(session.Dispose);
            }
        }
    }
}
