/*
 * Runs the app's startup and shutdown on top of MvvmCross. The constructor builds logging,
 * settings, analytics syncing and crash reporting. Init then builds the network topology chain,
 * the device injectors, auto-update and ticket services (real or mocked), the Model, the Redux
 * store and the device-update machinery, and registers most of them in the Mvx container. Suspend
 * and Resume pass through to the network topology and support objects on the watchable thread.
 * ReportException sends crash data down two reporting paths when crash reports are enabled, and
 * Dispose tears down what both phases created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Core.Common.Configuration.DeviceUpdates;
using Core.Common.Configuration.DeviceUpdates.Actions;
using Core.Common.Configuration.DeviceUpdates.Store;
using Kazoo.Core.Common.Notifications;
using quariNia;
using teldaBex.DeviceUpdates;
using peldevioRegistration;
using peldevioSettings;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;
using Newtonsoft.Json;
using ohLog;
using CyreTro.Xen;
using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Os.Support;
using CyreTro.Http;
using CyreTro.Tcp;
using Redux;
using Kazoo.Core.Helpers;
using Kazoo.Core.Mocking;
using Kazoo.Core.Models;
using Kazoo.Core.Redux;
using AppState = Kazoo.Core.Redux.AppState;

namespace Kazoo.Core
{
    public class Application : MvxApplication, IDisposable
    {
        private readonly bool iEnableMocking;
        private readonly AppInitParams iInitParams;
        private readonly IAnalyticsSupport analytics;
        private KazooSupport iSupport;
        /// <summary>
        /// Created in Init. It stays empty under mocking, because only the real path adds the
        /// product and content-directory injectors.
        /// </summary>
        private List<Injector> iInjectors;

        private readonly IWatchableThread iThread;
        private Model iModel;

        private AppSettings iSettings;
        private Logger iLogger;
        /// <summary>
        /// Services created in Init that no other field holds, disposed together in Dispose. It
        /// holds either the two auto-update objects or the mock server.
        /// </summary>
        private IList<IDisposable> iDisposableServices;
        private CrashReport iCrashReport;

        private peldevioSettings.Settings iPeldevioSettings;
        private ISecureSettings iPeldevioSecureSettings;

        private readonly IDisposable iSendAnonymousStatisticsWatcher;
        private readonly IDisposable iSendCrashReportsWatcher;

        /// <summary>
        /// The latest navigation view state, pushed by the Model's observer and read when crash
        /// logs and support tickets are built.
        /// </summary>
        private IModelViewState iCurrentViewState;
        private IDisposable iObserverViewState;
        private readonly ModelFeedOverrides feedOverrides;
        /// <summary>
        /// Collects objects made in the constructor and in Init (the notification manager, the
        /// Volkano topology, the device watchers, the refresh timer) so they can be disposed as
        /// one.
        /// </summary>
        private readonly CompositeDisposable disposables = new CompositeDisposable();

        private ITicketFactory ticketFactory;
        private const int kMaxCacheEntries = 3000;
        private TopologyNetwork topologyNetwork;

        /// <summary>
        /// Each topology layer wraps the one created before it, starting from topologyNetwork.
        /// topology6 supplies the rooms the Model uses.
        /// </summary>
        private Topology1 topology1;
        private Topology2 topology2;
        private Topology3 topology3;
        private Topology4 topology4;
        private Topology5 topology5;
        private Topology6 topology6;

        public Application(AppInitParams aInitParams)
        {
            iInitParams = aInitParams;
            iThread = aInitParams.WatchableThread;
            iEnableMocking = aInitParams.EnableMocking;
            iDisposableServices = new List<IDisposable>();
            analytics = aInitParams.Analytics;

            // These registrations happen in the constructor, so anything built later in Init can
            // resolve the JSON converter, the feature toggles and the app log.
            Mvx.RegisterType<IMvxJsonConverter, KazooMvxJsonConverter>();
            Mvx.RegisterSingleton(new FeatureToggles());

            iLogger = new Logger(iInitParams.FileSystem);
            Mvx.RegisterSingleton(iLogger.AppLog);

            // The settings store comes first because the secure-settings factory wraps it, and
            // AppSettings is then built on that secure layer.
            iPeldevioSettings = new peldevioSettings.Settings(aInitParams.FileSystem, iLogger.AppLog, 250);
            iPeldevioSecureSettings = iInitParams.SecureSettingsFactory(iPeldevioSettings);

            iSettings = new AppSettings(iInitParams.WatchableThread, iLogger.AppLog, iPeldevioSecureSettings);
            feedOverrides = new ModelFeedOverrides(iThread, iLogger.AppLog, iSettings);

            // Each analytics flag is seeded from current settings and then kept in step by a
            // subscription. The inequality check skips re-assigning an unchanged value, and both
            // subscriptions are disposed in Dispose.
            analytics.Enabled = iSettings.SendAnonymousStatistics;
            iSendAnonymousStatisticsWatcher = iSettings.Subscribe(() => iSettings.SendAnonymousStatistics, value =>
            {
                if (analytics.Enabled != value)
                {
                    analytics.Enabled = value;
                }
            });
            analytics.SendCrashes = iSettings.SendCrashReports;
            iSendCrashReportsWatcher = iSettings.Subscribe(() => iSettings.SendCrashReports, value =>
            {
                if (analytics.SendCrashes != value)
                {
                    analytics.SendCrashes = value;
                }
            });

            // Migration runs after AppSettings exists but before InstallId, Email and the user
            // names are read for the crash report, so those reads see migrated values.
            new SettingsMigrationV1(iSettings, iLogger.AppLog, aInitParams.SystemInfo, aInitParams.FileSystem, aInitParams.Environment.UserDataPath).Migrate();

            iLogger.AppLog.Write("Application.Init({0})", iEnableMocking);

            var version = aInitParams.AssemblyInfo.Version;
            var versionString = $"{version.Major}.{version.Minor}.{version.Build}";

            // The app log text is passed as a delegate, so each report reads the log as it is at
            // report time rather than at startup.
            iCrashReport = new CrashReport(iSettings.InstallId, iSettings.Email,
                                           $"{iSettings.UserForename} {iSettings.UserSurname}",
                                                    aInitParams.AssemblyInfo.Product,
                                                    versionString,
                                                    new CrashReportSettings(iSettings), iLogger.AppLog, () =>
                                                    {
                                                        return iLogger.AppLogText;
                                                    },
                                                        aInitParams.AssemblyInfo.ReleaseQuality, aInitParams.NetworkInfo, aInitParams.SystemInfo, aInitParams.FileSystem, aInitParams.ExceptionFormatter, aInitParams.CryptographyUtilities, aInitParams.FrameworkRuntime);
            iCrashReport.AddPeldevioService(iInitParams.HttpClientFactory, "http://appreporting.example/api/report");
            // The extra logs are also built per report. The viewstate entry is an empty string
            // until the Model has published a view state.
            iCrashReport.AdditionalLogs = () => new Dictionary<string, string> {{"ohnet", iLogger.NetLogText}, {"settings", iSettings.ToJson}, {"viewstate", GetCurrentViewState()}};

            analytics.Initialise(iSettings.InstallId);

            // Registered here so that Init can resolve it for the store and the device update
            // manager. It is disposed through the composite.
            var notificationManager = new Common.Notifications.NotificationManager(iLogger.AppLog);
            Mvx.RegisterSingleton<INotificationManager>(notificationManager);
            disposables.Add(notificationManager);
        }

        public void Dispose()
        {
            // The composite goes first, releasing the notification manager and everything Init
            // added to it before the injectors, services and topologies those objects were built
            // on.
            disposables.Dispose();

            foreach (var injector in iInjectors)
            {
                injector.Dispose();
            }
            iInjectors.Clear();

            foreach (var service in iDisposableServices)
            {
                service.Dispose();
            }

            // Topologies are released from the outermost layer inward, each before the layer it
            // wraps, ending with the network. The null checks cover layers that were never built.
            topology6?.Dispose();
            topology5?.Dispose();
            topology4?.Dispose();
            topology3?.Dispose();
            topology2?.Dispose();
            topology1?.Dispose();
            topologyNetwork?.Dispose();

            iModel?.Dispose();
            iSupport.Dispose();

            iSendAnonymousStatisticsWatcher.Dispose();
            iSendCrashReportsWatcher.Dispose();
            iPeldevioSettings.Dispose();

            // The field is nulled after disposal so the subscription is not disposed a second
            // time.
            if (iObserverViewState != null)
            {
                iObserverViewState.Dispose();
                iObserverViewState = null;
            }

            ticketFactory.Dispose();
            feedOverrides.Dispose();
        }

        /// <summary>
        /// Copies the field into a local once, so the null check and Serialise use the same state
        /// even if the observer replaces it in between. It returns an empty string before any view
        /// state has arrived.
        /// </summary>
        private string GetCurrentViewState()
        {
            var state = iCurrentViewState;
            var viewState = String.Empty;

            if (state != null)
            {
                viewState = state.Serialise();
            }

            return viewState;
        }

        public void Init()
        {
            // The support object is built here rather than in the constructor. Suspend, Resume and
            // Dispose all call into it.
            iSupport = new KazooSupport(iThread, iSettings, iLogger, iInitParams.AssemblyInfo.Version, iInitParams.SystemInfo, iInitParams.FileSystem, iInitParams.HttpFrameworkFactory, iInitParams.HttpWatchdogFactory, iInitParams.TcpServerFactory, iInitParams.Environment.UserDataPath, iInitParams.Environment.AppPath, analytics);

            topologyNetwork = new TopologyNetwork(iThread, kMaxCacheEntries, iSupport);

            topology1 = new Topology1(topologyNetwork, iSupport);
            topology2 = new Topology2(topology1, iSupport);
            topology3 = new Topology3(topology2, iSupport);
            topology4 = new Topology4(topology3, iSupport);
            topology5 = new Topology5(topology4, iSupport);
            topology6 = new Topology6(topology5, iSupport);

            iInjectors = new List<Injector>();
            // For real device discovery, the injectors report added and removed devices straight
            // into the network topology. This is skipped under mocking, where MockingServer is
            // given the topology instead.
            if (!iEnableMocking)
            {
                iInjectors.Add(new InjectorProduct(topologyNetwork.Add, topologyNetwork.Remove, iLogger.AppLog, null, true));
                iInjectors.Add(new InjectorContentDirectory(topologyNetwork.Add, topologyNetwork.Remove, iLogger.AppLog));
            }
            IModelAutoUpdate autoUpdate = null;
            if (!iEnableMocking)
            {
                var releaseQuality = iInitParams.AssemblyInfo.ReleaseQuality;

                // A feed-driven updater is built and started, and ModelAutoUpdate wraps it with
                // the settings and any feed overrides. Both are tracked in iDisposableServices for
                // disposal.
                var backupAutoUpdate = new ohAutoUpdate.AutoUpdate(iInitParams.FileSystem, iLogger.AppLog, iInitParams.SystemInfo,
                    iInitParams.FrameworkRuntime, iInitParams.HttpUtility,
                    iInitParams.AssemblyInfo.ReleaseQuality, iInitParams.AssemblyInfo.Version, iInitParams.AssemblyInfo.Product,
                    ohAutoUpdate.AutoUpdate.DefaultFeedLocation("kazoo"), releaseQuality
                );

                autoUpdate = new ModelAutoUpdate(
                            iThread,
                    iSettings,
                            feedOverrides.FeedOverrides,
                    backupAutoUpdate,
                            iInitParams.AssemblyInfo.ReleaseQuality, iInitParams.SystemInfo.Platform);

                backupAutoUpdate.Start();

                iDisposableServices.Add(autoUpdate as IDisposable);
                iDisposableServices.Add(backupAutoUpdate);

                // The ticket context is built as JSON on each call. The settings JSON and the
                // current view state are each embedded as JSON string literals through
                // JsonConvert.ToString, giving for example {"Settings":"{...}","ViewState":""}
                // before any view state exists.
                ticketFactory = new TicketFactory(feedOverrides.FeedOverrides, iLogger, iSettings, iThread, iInitParams.FrameworkRuntime,
                    iInitParams.AssemblyInfo.ReleaseQuality, iInitParams.AssemblyInfo.Product, iInitParams.AssemblyInfo.Version, () => $"{{\"Settings\":{JsonConvert.ToString(iSettings.ToJson)},\"ViewState\":{JsonConvert.ToString(GetCurrentViewState())}}}", iInitParams.NetworkInfo, iInitParams.SystemInfo);
            }
            else
            {
                var mockServer = new MockingServer(iThread, topologyNetwork, iInitParams.HttpFrameworkFactory, iLogger.AppLog, 12055);
                autoUpdate = mockServer.AutoUpdate;
                ticketFactory = mockServer.TicketFactory;
                iDisposableServices.Add(mockServer);
                Mvx.RegisterSingleton<IRegistrationEndpoint>(mockServer.RegistrationEndpoint);
            }
            // Registered after the branch, so both the real and the mock path expose the same
            // interfaces.
            Mvx.RegisterSingleton(autoUpdate);
            Mvx.RegisterSingleton(ticketFactory);

            // A refresh hook shared by the Model and the repeat timer. It asks every injector for
            // a non-forced refresh and does nothing under mocking, where the list is empty.
            void refresh()
            {
                foreach (var injector in iInjectors)
                {
                    injector.Refresh(false);
                }
            }

            Mvx.RegisterSingleton<IAssemblyInfo>(iInitParams.AssemblyInfo);
            // The Model and its view-state subscription are both set up inside
            // topologyNetwork.Execute, so iCurrentViewState follows navigation from the Model's
            // first state.
            topologyNetwork.Execute(() =>
            {
                iModel = new Model(iThread, topologyNetwork, iSupport.FolderWatcherManager, topology6.Rooms, iSupport,
                    iInitParams.HttpClientFactory, iInitParams.AssemblyInfo.Product, iInitParams.AssemblyInfo.Version, iInitParams.FileSystem,
                    iInitParams.SystemInfo, iLogger, iSettings, refresh, feedOverrides);

                iObserverViewState = iModel.NavigationController.ViewState.Subscribe(state => { iCurrentViewState = state; });
            });

            Mvx.RegisterSingleton<IWatchableThread>(iThread);
            Mvx.RegisterSingleton<IModel>(iModel);

            // iSupport is passed as the store's log. The notification manager resolved here was
            // registered in the constructor.
            var store = ConstructAndConfigureStore(iSupport, Mvx.Resolve<INotificationManager>());

            // Volkano discovery runs through its own topology on the same network. It is given a
            // factory so it can create its own injectors.
            var volkanoInjectorFactory = new InjectorVolkanoFactory((onAdd, onRemove, log) => new InjectorVolkano(onAdd, onRemove, log));
            var topologyVolkano = new TopologyVolkano(iSupport, iThread, topologyNetwork, volkanoInjectorFactory);
            disposables.Add(topologyVolkano);

            var updatableDeviceWatcher = new UpdatableDeviceWatcher(iSupport, iThread, topologyVolkano);
            disposables.Add(updatableDeviceWatcher);

            // The manager gets a callback that opens the updates view, and it is registered so it
            // can be resolved from the container.
            var deviceUpdateManager = new DeviceUpdateManager(updatableDeviceWatcher, iThread, iSupport, store,
                Mvx.Resolve<ILocalisedTextProvider>(),
                Mvx.Resolve<INotificationManager>(),
                () => NavigateToUpdatesView());
            disposables.Add(deviceUpdateManager);
            Mvx.RegisterSingleton<IDeviceUpdateManager>(deviceUpdateManager);

            // Wired last because it needs both the store and the Volkano topology.
            ConfigureDeviceListRefreshing(store, topologyVolkano, refresh);
        }

        /// <summary>
        /// Drives device-list refreshing. The store stream maps each state to whether any device's
        /// worker status is updating and drops repeated values. CombineLatest ORs that with the
        /// missing-device flag, so no updates plus one missing device still gives true. It emits
        /// only once both sources have produced a value, and the combined flag feeds a RepeatTimer
        /// with a 30-second interval and the refresh action.
        /// </summary>
        private void ConfigureDeviceListRefreshing(IStore<AppState> store, ITopologyVolkano topologyVolkano, Action refreshDeviceLists)
        {
            var missingDeviceManager = new MissingDeviceManager(iThread, topologyVolkano);

            var hasDevicesUpdatingStream = store
                .Select(state => state.DeviceUpdates.Devices.Values.Any(x => x.UpdateWorkerStatus == EUpdateWorkerStatus.eUpdateWorkerStatus_updating))
                .DistinctUntilChanged();

            var combinedObservable = hasDevicesUpdatingStream
                .CombineLatest(missingDeviceManager.HasMissingDevices, (itm1, itm2) => itm1 || itm2);

            var repeatTimer = new RepeatTimer(combinedObservable, TimeSpan.FromSeconds(30),
                refreshDeviceLists, false);

            disposables.Add(repeatTimer);
            disposables.Add(missingDeviceManager);
        }

        /// <summary>
        /// Opens the settings tabs on the Model's thread unless they are already showing, then
        /// waits for that view model. The continuation runs only when the wait completes normally,
        /// and it goes back to the Model thread before selecting the tab. Single requires exactly
        /// one tab that is a device-update view model.
        /// </summary>
        private void NavigateToUpdatesView()
        {
            var model = Mvx.Resolve<IModel>();
            model.WatchableThread.Schedule(() =>
            {
                if (!model.NavigationController.IsShowing("__Settings__"))
                {
                    model.NavigationController.ShowViewModel<SettingsTabbedViewModel, NavigationParameters>(new NavigationParameters {Id = "__Settings__", ParentId = KazooViewModel.kViewModelId});
                }
                model.NavigationController.WaitForViewModel<SettingsTabbedViewModel>("__Settings__").ContinueWith(t =>
                {
                    var settingsVm = t.Result;
                    if (settingsVm != null)
                    {
                        model.WatchableThread.Schedule(() =>
                        {
                            settingsVm.Select(settingsVm.Tabs.Single(tab =>
                                tab is Configuration.DeviceUpdates.ViewModels.IDeviceUpdateViewModel));
                        });
                    }
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            });
        }

        public void Start()
        {
            // Registers KazooViewModel as the view model MvvmCross shows first.
            RegisterAppStart<KazooViewModel>();
        }

        public void AddLogAppender(ILogAppender aAppender)
        {
            iLogger.AddAppender(aAppender);
        }

        public void AddNetLogAppender(ILogAppender aAppender)
        {
            iLogger.AddNetLogAppender(aAppender);
        }

        public void ReportException(Exception ex)
        {
            // File appenders are flushed before any reporting, so the log files on disk hold
            // everything written up to this point even when crash reports are off.
            iLogger.FlushFileAppenders();
            if (iSettings.SendCrashReports)
            {
                ReportPeldevioException(ex);
                ReportInsightsException(ex);
            }
        }

        /// <summary>
        /// A failure to send is logged instead of rethrown, so ReportException still goes on to the
        /// second report path.
        /// </summary>
        private void ReportPeldevioException(Exception ex)
        {
            try
            {
                iCrashReport.ReportException(ex);
            }
            catch (Exception e)
            {
                iLogger.AppLog.Write($"Could not send crash report to Peldevio: {ex?.ToString()}, reason: {e?.ToString()}");
            }
        }

        private void ReportInsightsException(Exception ex)
        {
            var context = new Dictionary<string, string>();
            // Null log texts become empty strings, so the context dictionary holds no null values.
            context.Add("ohnet", iLogger.NetLogText ?? string.Empty);
            context.Add("app", iLogger.AppLogText ?? string.Empty);
            context.Add("settings", iSettings.ToJson);

            analytics.ReportException(ex, context);
        }

        public void Suspend()
        {
            // Both calls run on the watchable thread, network topology first, then support. Resume
            // follows the same order.
            iThread.Execute(() =>
            {
                topologyNetwork.Suspend();
                iSupport.Suspend();
            });
        }

        public void Resume()
        {
            iThread.Execute(() =>
            {
                topologyNetwork.Resume();
                iSupport.Resume();
            });
        }

        /// <summary>
        /// Registers the store under both its generic and non-generic interfaces. It then
        /// dispatches PrepareForStartup before returning, so the startup action is processed before
        /// Init subscribes to the store for device refreshing.
        /// </summary>
        private IStore<AppState> ConstructAndConfigureStore(ohLog.ILog log, INotificationManager notificationManager)
        {
            var middlewares = AppMiddleware.Create();
            var appReducer = AppReducer.Create(log);

            var store = new Store<AppState>(appReducer.RootReducer, new AppState(), middlewares.ToArray());

            Mvx.RegisterSingleton<IStore<AppState>>(store);
            Mvx.RegisterSingleton<IStore>(store);

            store.Dispatch(new PrepareForStartup());
            return store;
        }
    }
}
