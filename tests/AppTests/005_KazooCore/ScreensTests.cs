using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Xen;
using Kazoo.Core;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Controllers.Kazoo.Core.Controllers;
using Kazoo.Core.Mocking;
using Kazoo.Core.Models;
using Kazoo.Core.Redux;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using MvvmCross.Platform.Platform;
using MvvmCross.Plugins.Messenger;
using Redux;
using Xunit;

namespace AppTests.KazooCore
{
    /// <summary>
    /// Screens over the model as Application builds it, with stand-in players and media servers
    /// added through the mock network.
    /// </summary>
    public class ScreensTests : IDisposable
    {
        private class Texts : ILocalisedTextProvider
        {
            public string Language => "en";
            public string Text(string aKey, string aFallback) => aFallback;
        }

        private class Presenter : IMvxViewPresenter
        {
            public readonly List<IMvxViewModel> Shown = new List<IMvxViewModel>();
            public void Show(MvxViewModelRequest aRequest) => Shown.Add(Mvx.Resolve<IMvxViewModelLoader>().LoadViewModel(aRequest, null));
            public void Close(IMvxViewModel aViewModel) => Shown.Remove(aViewModel);
        }

        private readonly string iDir = Path.Combine(Path.GetTempPath(), "h13-pins-" + Guid.NewGuid().ToString("N"));
        private readonly List<Exception> iErrors = new List<Exception>();
        private readonly WatchableThread iThread;
        private readonly peldevioSettings.Settings iStore;
        private readonly KazooSupport iSupport;
        private readonly TopologyNetwork iNetwork;
        private readonly List<IDisposable> iLayers = new List<IDisposable>();
        private readonly Model iModel;
        private readonly Presenter iPresenter = new Presenter();
        private readonly Mockable iMockable = new Mockable();
        private readonly MockModelAutoUpdate iAutoUpdate;

        public ScreensTests()
        {
            MvxSimpleIoCContainer.Initialize();
            iThread = new WatchableThread(e => iErrors.Add(e));
            var fileSystem = new FileSystem(iDir);
            var systemInfo = new SystemInfo(EPlatform.Android);
            var logger = new Logger(fileSystem);
            iStore = new peldevioSettings.Settings(fileSystem, logger.AppLog, 250);
            var settings = new AppSettings(iThread, logger.AppLog, new peldevioSettings.SecureSettings(iStore, fileSystem));
            var feedOverrides = new Kazoo.Core.Models.ModelFeedOverrides(iThread, logger.AppLog, settings);

            Mvx.RegisterType<IMvxJsonConverter, Kazoo.Core.Helpers.KazooMvxJsonConverter>();
            Mvx.RegisterSingleton(new FeatureToggles());
            Mvx.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub());
            Mvx.RegisterSingleton<ILocalisedTextProvider>(new Texts());
            Mvx.RegisterSingleton<IAssemblyInfo>(new AssemblyInfo(new Version(4, 1, 0), "Kazoo", EReleaseQuality.eRelease));
            Mvx.RegisterSingleton<ITicketFactory>(new MockTicketFactory(iThread));
            iAutoUpdate = new MockModelAutoUpdate(iThread);
            Mvx.RegisterSingleton<IModelAutoUpdate>(iAutoUpdate);
            Mvx.RegisterSingleton<IMvxViewPresenter>(iPresenter);

            iSupport = new KazooSupport(iThread, settings, logger, new Version(4, 1, 0), systemInfo, fileSystem, null, null, null, iDir, iDir, new AnalyticsSupport());
            iNetwork = new TopologyNetwork(iThread, 3000, iSupport);
            var topology1 = new Topology1(iNetwork, iSupport);
            var topology2 = new Topology2(topology1, iSupport);
            var topology3 = new Topology3(topology2, iSupport);
            var topology4 = new Topology4(topology3, iSupport);
            var topology5 = new Topology5(topology4, iSupport);
            var topology6 = new Topology6(topology5, iSupport);
            iLayers.AddRange(new IDisposable[] { topology6, topology5, topology4, topology3, topology2, topology1 });

            Model model = null;
            iNetwork.Execute(() =>
            {
                model = new Model(iThread, iNetwork, iSupport.FolderWatcherManager, topology6.Rooms, iSupport, new HttpClientFactory(new DefaultMessageHandlerFactory()),
                    "Kazoo", new Version(4, 1, 0), fileSystem, systemInfo, logger, settings, () => { }, feedOverrides);
            });
            iModel = model;
            Mvx.RegisterSingleton<IModel>(iModel);
            Mvx.RegisterSingleton<IWatchableThread>(iThread);
            Mvx.RegisterSingleton<ohLog.ILog>(iSupport);
            Mvx.RegisterSingleton<IStore<AppState>>(new Store<AppState>(AppReducer.Create(iSupport).RootReducer, new AppState()));
            Mvx.RegisterSingleton<IMvxViewModelLoader>(new KazooViewModelLoader(new MvxViewModelLoader(), iModel.NavigationController));

            iMockable.Add("network", new InjectorMock(iNetwork, null, iNetwork.Add, iNetwork.Remove, iSupport));
            iMockable.Add("autoupdate", iAutoUpdate);
        }

        private void Script(string aScript)
        {
            new MockableScriptRunner().Run(() => { }, new StringReader(aScript), iMockable);
        }

        private T Until<T>(Func<T> aRead, Func<T, bool> aCondition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                T value = default(T);
                iThread.Execute(() => value = aRead());
                if (aCondition(value))
                {
                    return value;
                }
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        private InputTile Input()
        {
            return iModel.Tiles.EnabledTiles.Values.OfType<InputTile>().FirstOrDefault(t => t.Title.Value == "Front Aux");
        }

        private IList<IMediaPreset> Pins()
        {
            var pins = new List<IMediaPreset>();
            var snapshot = iModel.PinsManager.SnapshotSparse.Value;
            snapshot.Read(0, snapshot.Total, CancellationToken.None, f => pins.AddRange(f.Data));
            return pins;
        }

        [Fact]
        public void AnInputPinnedToAChosenSlotPlaysThatInputWhenInvoked()
        {
            Script("network add player uuid-kitchen Kitchen \"Kitchen DS\"\nnetwork uuid-kitchen sources Playlist:Playlist Radio:Radio \"Front Aux:Analog\"");
            // the app's main screen is the root of what is shown
            iThread.Execute(() => iModel.NavigationController.ShowViewModel<KazooViewModel>());
            var input = Until(Input, t => t != null && t.ShowCommandPin);

            iThread.Execute(() => input.CommandPin.Execute(null));
            var selection = iPresenter.Shown.OfType<PinsSelectionViewModel>().Single();
            Until(() => selection.CommandSelectSlot.CanExecute(0), b => b);
            // the player has device slots only
            iThread.Execute(() => Assert.False(selection.CommandSelectSlot.CanExecute(6)));

            iThread.Execute(() => selection.CommandSelectSlot.Execute(0));
            Assert.DoesNotContain(selection, iPresenter.Shown);
            var pin = Until(Pins, p => p.Count == 1).Single();
            iThread.Execute(() => Assert.StartsWith("source://Analog?udn=uuid-kitchen&", pin[iModel.TagManager.Pins.Uri].Value));

            Assert.False(Until(Input, t => t != null).Playing);
            iThread.Execute(() => iModel.PinsManager.InvokePin(pin));
            Until(Input, t => t != null && t.Playing);
            Assert.Empty(iErrors);
        }

        [Fact]
        public void TheSettingsScreenShowsItsTabsAndTheyChangeTheSettings()
        {
            iThread.Execute(() => iModel.NavigationController.ShowViewModel<KazooViewModel>());
            Script("network add server uuid-music Music");
            iThread.Execute(() => iModel.NavigationController.ShowViewModel<SettingsTabbedViewModel, NavigationParameters>(new NavigationParameters { Id = SettingsTabbedViewModel.Id }));
            var settings = iPresenter.Shown.OfType<SettingsTabbedViewModel>().Single();
            iThread.Execute(() => settings.Resume());

            Until(() => string.Join(",", settings.Tabs.Select(t => t.Title)), t => t == "App Settings,Media Servers,Firmware Updates,Privacy,Services");
            Until(() => settings.Tabs.First().TabSelected, b => b);

            // the server found is offered to My Music until it is unselected
            var servers = settings.Tabs.OfType<SettingsMediaEndpointsTabViewModel>().Single();
            var music = Until(() => servers.MediaEndpoints.SingleOrDefault(), m => m != null && m.Available && m.Selected);
            iThread.Execute(() => music.Selected = false);
            Until(() => iModel.Settings.SelectedMediaServers.Single(m => m.Name == "Music").Selected, b => !b);

            var privacy = settings.Tabs.OfType<SettingsPrivacyTabViewModel>().Single();
            var crashReports = Until(() => privacy.SendCrashReports, b => true);
            iThread.Execute(() => privacy.SendCrashReports = !crashReports);
            Assert.Equal(!crashReports, iModel.Settings.SendCrashReports);

            iThread.Execute(() => settings.Close());
            Assert.DoesNotContain(settings, iPresenter.Shown);
            Assert.Empty(iErrors);
        }

        [Fact]
        public void TheMainScreenShowsTheAvailableAppUpdateWhichEndsInShutdownOnceApplied()
        {
            iThread.Execute(() => iModel.NavigationController.ShowViewModel<KazooViewModel>());
            var main = iPresenter.Shown.OfType<KazooViewModel>().Single();
            Script("autoupdate available true Kazoo 4.2.0\nautoupdate canapply true\nautoupdate shouldsucceed true");
            Until(() => main.UpdateAvailable, b => b);

            iThread.Execute(() => main.CommandShowUpdate.Execute(null));
            var update = iPresenter.Shown.OfType<ShowUpdateViewModel>().Single();
            Assert.Equal("4.2.0", update.Version);

            iThread.Execute(() => update.CommandUpdate.Execute(null));
            Assert.Equal(UpdateStatus.Shutdown, update.UpdateStatus);
            Assert.Equal(100u, update.Progress);
            Assert.Empty(iErrors);
        }

        public void Dispose()
        {
            iThread.Execute(() => iModel.Dispose());
            foreach (var layer in iLayers)
            {
                layer.Dispose();
            }
            iNetwork.Dispose();
            iSupport.Dispose();
            iStore.Dispose();
            iThread.Dispose();
            MvxSimpleIoCContainer.Initialize();
            Directory.Delete(iDir, true);
        }
    }
}
