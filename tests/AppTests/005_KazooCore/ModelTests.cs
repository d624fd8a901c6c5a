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
using Kazoo.Core.Controllers.Kazoo.Core.Controllers;
using Kazoo.Core.Mocking;
using Kazoo.Core.Models;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using MvvmCross.Platform.Platform;
using MvvmCross.Plugins.Messenger;
using Xunit;

namespace AppTests.KazooCore
{
    /// <summary>
    /// The model built the way Application.Init builds it, over the stand-in network, with players
    /// added through the mock network.
    /// </summary>
    public class ModelTests : IDisposable
    {
        // The platform's part: texts and the host showing view models through the app's loader.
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

        private readonly string iDir = Path.Combine(Path.GetTempPath(), "h12-model-" + Guid.NewGuid().ToString("N"));
        private readonly List<Exception> iErrors = new List<Exception>();
        private readonly WatchableThread iThread;
        private readonly peldevioSettings.Settings iStore;
        private readonly KazooSupport iSupport;
        private readonly TopologyNetwork iNetwork;
        private readonly List<IDisposable> iLayers = new List<IDisposable>();
        private readonly Model iModel;
        private readonly Presenter iPresenter = new Presenter();
        private readonly Mockable iMockable = new Mockable();
        private readonly Internet.InternetServer iInternet = new Internet.InternetServer();

        public ModelTests()
        {
            MvxSimpleIoCContainer.Initialize();
            iThread = new WatchableThread(e => iErrors.Add(e));
            var fileSystem = new FileSystem(iDir);
            var systemInfo = new SystemInfo(EPlatform.Android);
            var logger = new Logger(fileSystem);
            iStore = new peldevioSettings.Settings(fileSystem, logger.AppLog, 250);
            var settings = new AppSettings(iThread, logger.AppLog, new peldevioSettings.SecureSettings(iStore, fileSystem));
            var feedOverrides = new ModelFeedOverrides(iThread, logger.AppLog, settings);

            // What Application's constructor and the platform register.
            Mvx.RegisterType<IMvxJsonConverter, Kazoo.Core.Helpers.KazooMvxJsonConverter>();
            Mvx.RegisterSingleton(new FeatureToggles());
            Mvx.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub());
            Mvx.RegisterSingleton<ILocalisedTextProvider>(new Texts());
            Mvx.RegisterSingleton<IAssemblyInfo>(new AssemblyInfo(new Version(4, 1, 0), "Kazoo", EReleaseQuality.eRelease));
            Mvx.RegisterSingleton<ITicketFactory>(new MockTicketFactory(iThread));
            Mvx.RegisterSingleton<IModelAutoUpdate>(new MockModelAutoUpdate(iThread));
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
                model = new Model(iThread, iNetwork, iSupport.FolderWatcherManager, topology6.Rooms, iSupport, new HttpClientFactory(new InternetMessageHandlerFactory(iInternet)),
                    "Kazoo", new Version(4, 1, 0), fileSystem, systemInfo, logger, settings, () => { }, feedOverrides);
            });
            iModel = model;
            Mvx.RegisterSingleton<IModel>(iModel);
            Mvx.RegisterSingleton<IMvxViewModelLoader>(new KazooViewModelLoader(new MvxViewModelLoader(), iModel.NavigationController));

            iMockable.Add("network", new InjectorMock(iNetwork, null, iNetwork.Add, iNetwork.Remove, iSupport));
        }

        private void Script(string aScript)
        {
            new MockableScriptRunner().Run(() => { }, new StringReader(aScript), iMockable);
        }

        private static void Until(Func<bool> aCondition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!aCondition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        private string CurrentRoom()
        {
            string name = null;
            iThread.Execute(() => name = iModel.Room.Value.Room?.Name);
            return name;
        }

        [Fact]
        public void APlayerOnTheNetworkBecomesTheCurrentRoomAndTheRoomsScreenChoosesAnother()
        {
            Script("network add player uuid-kitchen Kitchen \"Kitchen DS\"");
            Until(() => CurrentRoom() == "Kitchen");

            Script("network add player uuid-lounge Lounge \"Lounge DS\"");
            iModel.NavigationController.ShowViewModel<RoomsViewModel>();
            var rooms = iPresenter.Shown.OfType<RoomsViewModel>().Single();
            Until(() =>
            {
                var names = new List<string>();
                iThread.Execute(() => names = rooms.Rooms.Select(r => r.Name).ToList());
                return names.OrderBy(n => n).SequenceEqual(new[] { "Kitchen", "Lounge" });
            });

            RoomItem lounge = null;
            iThread.Execute(() => lounge = rooms.Rooms.Single(r => r.Name == "Lounge"));
            rooms.CommandSet.Execute(lounge);

            Until(() => CurrentRoom() == "Lounge");
            Assert.DoesNotContain(rooms, iPresenter.Shown);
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
            iInternet.Dispose();
            MvxSimpleIoCContainer.Initialize();
            Directory.Delete(iDir, true);
        }
    }
}
