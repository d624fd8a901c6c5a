/*
 * Drives the firmware updates settings tab from the Redux store. One subscription rebuilds the
 * list of updatable device view models and the summary flags whenever the DeviceUpdates slice
 * changes, and a second one tracks how many devices are updating. Both handlers run their work on
 * the watchable thread and skip it once disposeHandler is disposed. The flags feed
 * UpdateViewModelState, which publishes an EDeviceUpdateState through ViewModelState. List
 * changes, including state changes reported by each child view model, reach bindings through a
 * moderator that raises DeviceList, and the Update All command dispatches one action that names
 * the listed devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Core.Common.Configuration.DeviceUpdates.Store;
using teldaBex.DeviceUpdates;
using Kazoo.Core.Models;
using Kazoo.Core.Redux;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using CyreTro.Os.App;
using Redux;
using System.Reactive.Subjects;
using ohLog;

namespace Kazoo.Core.Configuration.DeviceUpdates.ViewModels
{
    public class DeviceUpdateViewModel : NavigableViewModel<TabbedNavigationParameters>, ISettingsTabViewModel, IDisposable, IDeviceUpdateViewModel
    {
        private const string kTabName = "tab_device_updates";
        private readonly ILog log;
        private readonly IStore<AppState> store;
        private readonly IDisposable storeSubscription;
        private readonly BehaviorSubject<EDeviceUpdateState> viewModelState;
        private readonly IDisposable updatingDeviceCountWatcher;
        private readonly ILocalisedTextProvider textProvider;
        private readonly BehaviorSubject<string> observableUpdateAllText;
        private readonly BehaviorSubject<Int32> observableUpdatingDeviceCount;
        /// <summary>
        /// Keyed by the store's device key, used as the MAC address; it holds the same child view
        /// models as deviceList, and UpdateViewModel rebuilds both together.
        /// </summary>
        private readonly Dictionary<string, UpdatableDeviceViewModel> deviceViewModelLookup;
        private readonly BehaviorSubject<bool> tabLoaded;
        private readonly IWatchableThread watchableThread;
        private readonly DisposeHandler disposeHandler;
        private readonly ModeratorMaxRate moderatorDeviceListChanged;

        private bool disposed;
        private bool hasDevices;
        private bool hasDevicesToUpdate;
        private bool hasDevicesButNoUpdates;
        private bool hasLegacyDevices;
        private bool onlyHasLegacyDevices;
        private bool hasFlaggedDavaarDevices;
        private List<IUpdatableDeviceViewModel> deviceList;


        public DeviceUpdateViewModel(IModel aModel)
            : base(aModel)
        {
            log = Mvx.Resolve<ILog>();
            store = Mvx.Resolve<IStore<AppState>>();
            textProvider = Mvx.Resolve<ILocalisedTextProvider>();
            watchableThread = Mvx.Resolve<IWatchableThread>();
            disposeHandler = new DisposeHandler();

            // Every Signal goes through this moderator, which is built with 1000; its callback
            // raises DeviceList on the watchable thread and does nothing once disposeHandler is
            // disposed.
            moderatorDeviceListChanged = new ModeratorMaxRate(1000, () => watchableThread.ScheduleWhenNotDisposed(disposeHandler, () => RaisePropertyChanged(() => DeviceList)));

            viewModelState = new BehaviorSubject<EDeviceUpdateState>(EDeviceUpdateState.NoSystems);
            tabLoaded = new BehaviorSubject<bool>(false);

            deviceList = new List<IUpdatableDeviceViewModel>();
            deviceViewModelLookup = new Dictionary<string, UpdatableDeviceViewModel>();

            observableUpdateAllText = new BehaviorSubject<string>(string.Empty);
            observableUpdatingDeviceCount = new BehaviorSubject<int>(0);
            // Enabled only when at least one device is listed for update and the tracked updating
            // count is zero, so the command turns off as soon as any device starts updating.
            CommandUpdateAll = new MvxCommand(UpdateAllDevices, () => HasDevicesToUpdate && observableUpdatingDeviceCount.Value == 0);

            // DistinctUntilChanged drops emissions where the DeviceUpdates slice compares equal,
            // so store changes outside that slice do not trigger a rebuild.
            storeSubscription = store.Select(state => state.DeviceUpdates)
                                     .DistinctUntilChanged()
                                     .Subscribe(UpdateViewModel);

            // Counts the devices whose worker status is updating. Only changes in that count reach
            // SetNewUpdatingDeviceCount: going from 0 to 2 fires once, and a second 2 does not
            // fire.
            updatingDeviceCountWatcher = store.Select(state => state.DeviceUpdates.Devices.Values.Count(x => x.UpdateWorkerStatus == EUpdateWorkerStatus.eUpdateWorkerStatus_updating))
                                              .DistinctUntilChanged()
                                              .Subscribe(SetNewUpdatingDeviceCount);
        }

        public bool HasDevices
        {
            get { return hasDevices; }
            private set { SetProperty(ref hasDevices, value, nameof(HasDevices)); }
        }

        public bool HasDevicesToUpdate
        {
            get { return hasDevicesToUpdate; }
            private set
            {
                // SetProperty reports whether the value changed, so the command's enabled state is
                // re-queried only on a real transition.
                if (SetProperty(ref hasDevicesToUpdate, value, nameof(HasDevicesToUpdate)))
                {
                    CommandUpdateAll.RaiseCanExecuteChanged();
                }
            }
        }

        public bool HasDevicesButNoUpdates
        {
            get { return hasDevicesButNoUpdates; }
            private set { SetProperty(ref hasDevicesButNoUpdates, value, nameof(HasDevicesButNoUpdates)); }
        }

        public bool HasOnlyLegacyDevices
        {
            get { return onlyHasLegacyDevices; }
            private set { SetProperty(ref onlyHasLegacyDevices, value, nameof(HasOnlyLegacyDevices)); }
        }

        /// <summary>
        /// Both are computed from viewModelState and raise no change of their own; UpdateViewModel
        /// raises them after it publishes a new state.
        /// </summary>
        public bool MustUseKonfig => viewModelState.Value == EDeviceUpdateState.MustUseKonfig;
        public bool ShouldShowKonfigFootnote => hasLegacyDevices && !(viewModelState.Value == EDeviceUpdateState.MustUseKonfig);

        public IObservable<EDeviceUpdateState> ViewModelState => viewModelState;
        public IEnumerable<IUpdatableDeviceViewModel> DeviceList => deviceList;

        public string CommandUpdateAllText => observableUpdateAllText.Value;
        public IObservable<string> UpdateAllText => observableUpdateAllText;
        public IObservable<Int32> UpdatingDeviceCount => observableUpdatingDeviceCount;

        internal Int32 InternalUpdatingDeviceCount => observableUpdatingDeviceCount.Value;
        public IMvxCommand CommandUpdateAll { get; }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // TabLoaded emits true only after base initialisation has finished.
            tabLoaded.OnNext(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing. The moderator and disposeHandler
            // are disposed first, so pending or later scheduled work is skipped before the
            // subscriptions and the child view models are torn down.
            if (disposing && !disposed)
            {
                disposed = true;
                moderatorDeviceListChanged.Dispose();
                disposeHandler.Dispose();
                storeSubscription.Dispose();
                updatingDeviceCountWatcher.Dispose();
                deviceList.Clear();
                foreach (UpdatableDeviceViewModel viewModel in deviceViewModelLookup.Values)
                {
                    viewModel.Dispose();
                }

                deviceViewModelLookup.Clear();
                observableUpdateAllText.Dispose();
                observableUpdatingDeviceCount.Dispose();
                tabLoaded.Dispose();
            }
        }

        public override bool IsRoot => false;

        private void UpdateViewModel(DeviceUpdateState state)
        {
            watchableThread.ScheduleWhenNotDisposed(disposeHandler, () =>
            {
                try
                {
                    var ordinalComparer = StringComparer.Ordinal;

                    var existingDevicesWithUpdateInfo = deviceList
                                                        .OrderBy(x => x.RoomName, ordinalComparer)
                                                        .Select(vm => new DeviceWithUpdateInfo(vm.MacAddress, vm.ProductId, vm.RoomName))
                                                        .ToList();

                    // Only devices that have a non-empty room name and a state accepted by
                    // DoesStateSuggestAvailableUpdate become list entries; the dictionary key
                    // becomes the MAC address.
                    var devicesWithUpdateInfo = state.Devices
                                                     .Where(x => HasRoomName(x.Value) && DoesStateSuggestAvailableUpdate(x.Value))
                                                     .OrderBy(x => x.Value.ProductInformation.RoomName, ordinalComparer)
                                                     .Select(x => new DeviceWithUpdateInfo(x.Key, x.Value.ProductInformation.ProductId, x.Value.ProductInformation.RoomName))
                                                     .ToList();

                    // A device counts if it is available or is in the middle of an update, so an
                    // unavailable device that is still updating keeps HasDevices true.
                    HasDevices = state.Devices.Where(d => d.Value.IsAvailable || d.Value.UpdateWorkerStatus == EUpdateWorkerStatus.eUpdateWorkerStatus_updating).Count() > 0;
                    HasDevicesToUpdate = devicesWithUpdateInfo.Count > 0;
                    // When devices are present, this flag and HasDevicesToUpdate are always
                    // opposites, and UpdateViewModelState relies on that.
                    HasDevicesButNoUpdates = HasDevices && devicesWithUpdateInfo.Count == 0;

                    // A legacy device is available, does not support updating, and has product
                    // information whose room name differs from its key. HasOnlyLegacyDevices
                    // compares against all devices, available or not, so with 3 devices of which 2
                    // are legacy and 1 is unavailable it is false.
                    var legacyDevices = state.Devices.Where(d => d.Value.IsAvailable && !d.Value.SupportsUpdating && d.Value.ProductInformation != null && d.Value.ProductInformation.RoomName != d.Key);
                    hasLegacyDevices = legacyDevices.Any();
                    HasOnlyLegacyDevices = hasLegacyDevices && legacyDevices.Count() == state.Devices.Count();

                    // Flagged when any device's current firmware parses to a version in [4.50.0,
                    // 4.80.0): 4.62.1 is flagged, while 4.49.9 and 4.80.0 are not. A missing or
                    // unparsable version is logged and counts as not flagged.
                    hasFlaggedDavaarDevices = state.Devices.Any(d =>
                    {
                        Version version;
                        if (!Version.TryParse(d.Value.ProductInformation?.CurrentFirmwareVersion, out version))
                        {
                            log.Write("Failed to parse firmware version for device with udn: " + d.Value.ProductInformation?.Udn);

                            return false;
                        }

                        var tooNew = new Version(4, 80, 0);
                        var tooOld = new Version(4, 50, 0);

                        return version >= tooOld && version < tooNew;
                    });

                    // Must run after the flags above are set, because UpdateViewModelState reads
                    // them; the two Konfig properties are raised afterwards because they read the
                    // state it publishes.
                    UpdateViewModelState();
                    RaisePropertyChanged(() => ShouldShowKonfigFootnote);
                    RaisePropertyChanged(() => MustUseKonfig);

                    // Existing child view models are disposed and the list is built again from
                    // scratch on every change rather than reconciled; disposing also ends each
                    // child's store subscription.
                    foreach (var vm in deviceList.ToArray())
                    {
                        (vm as IDisposable)?.Dispose();
                    }

                    deviceViewModelLookup.Clear();
                    // A new list instance is assigned, so a caller still holding an earlier
                    // DeviceList value sees that old list unchanged.
                    deviceList = new List<IUpdatableDeviceViewModel>();

                    // Entries are ordered by room name with an ordinal comparison and then by MAC
                    // address, so devices in the same room keep a stable order. MAC addresses come
                    // from dictionary keys, so Add on the lookup never meets a duplicate.
                    foreach (DeviceWithUpdateInfo device in devicesWithUpdateInfo.OrderBy(d => d.RoomName, ordinalComparer).ThenBy(d => d.MacAddress))
                    {
                        var dvm = new UpdatableDeviceViewModel(device.MacAddress, device.ProductId, store, log, OnUpdatableDeviceViewModelStateChanged);
                        deviceList.Add(dvm);
                        deviceViewModelLookup.Add(device.MacAddress, dvm);
                    }

                    // Signals once per rebuild instead of raising DeviceList directly; the
                    // moderator decides when the binding is notified.
                    moderatorDeviceListChanged.Signal();
                }
                catch (Exception ex)
                {
                    // A failure is logged, and whatever was assigned before it stays in place; the
                    // store subscription itself keeps running.
                    log.With(nameof(DeviceUpdateViewModel), nameof(UpdateViewModel)).Write("Store subscription failed.", ex);
                }
            });
        }

        private void UpdateViewModelState()
        {
            // Checks run in priority order: no devices, then the Konfig cases, then the two update
            // cases. With devices present one of the last two flags is always true, so NoSystems
            // results only when HasDevices is false; for example, a flagged device alongside
            // pending updates gives MustUseKonfig.
            var newState = EDeviceUpdateState.NoSystems;

            if (!HasDevices)
            {
                newState = EDeviceUpdateState.NoSystems;
            }
            else if (hasFlaggedDavaarDevices || onlyHasLegacyDevices)
            {
                newState = EDeviceUpdateState.MustUseKonfig;
            }
            else if (HasDevicesButNoUpdates)
            {
                newState = EDeviceUpdateState.NoUpdateAvailable;
            }
            else if (HasDevicesToUpdate)
            {
                newState = EDeviceUpdateState.UpdateAvailable;
            }

            viewModelState.OnNext(newState);
        }

        private void SetNewUpdatingDeviceCount(int updatingDeviceCount)
        {
            watchableThread.ScheduleWhenNotDisposed(disposeHandler, () =>
            {
                try
                {
                    // The count is published first because UpdateCommandAllText and the command's
                    // CanExecute both read observableUpdatingDeviceCount.Value.
                    observableUpdatingDeviceCount.OnNext(updatingDeviceCount);
                    UpdateCommandAllText();
                    CommandUpdateAll?.RaiseCanExecuteChanged();
                }
                catch (Exception ex)
                {
                    log.With(nameof(DeviceUpdateViewModel), nameof(SetNewUpdatingDeviceCount)).Write("Store subscription failed.", ex);
                }
            });
        }

        private bool HasRoomName(DeviceState deviceState)
        {
            return deviceState.ProductInformation != null &&
                   !string.IsNullOrEmpty(deviceState.ProductInformation.RoomName);
        }

        private bool DoesStateSuggestAvailableUpdate(DeviceState deviceState)
        {
            bool deviceAvailable = deviceState.IsAvailable;
            bool supportsUpdating = deviceState.SupportsUpdating;
            bool updateAvailable = deviceState.UpdateCheckStatus == EUpdateCheckStatus.UpdateAvailable;

            bool updateInProgress = deviceState.UpdateWorkerStatus != EUpdateWorkerStatus.eUpdateWorkerStatus_none &&
                                    deviceState.UpdateWorkerStatus != EUpdateWorkerStatus.eUpdateWorkerStatus_success;

            // A device whose worker status is anything other than none or success, such as
            // updating or a failure, is kept whether or not it is available. Otherwise it must be
            // available, support updating and have a check result of UpdateAvailable.
            return updateInProgress || (deviceAvailable && supportsUpdating && updateAvailable);
        }

        private void OnUpdatableDeviceViewModelStateChanged(string macAddress)
        {
            // Any child state change only signals the moderator; the MAC address passed in is not
            // used here.
            moderatorDeviceListChanged.Signal();
        }

        private void UpdateAllDevices()
        {
            // Collects the lookup keys that pass ShouldUpdateDevice and sends them in a single
            // UpdatableDevicePerformUpdate action; if the set is empty, it is logged and nothing
            // is dispatched.
            var devicesToUpdate = deviceViewModelLookup.Where(kvp => ShouldUpdateDevice(kvp.Value)).Select(kvp => kvp.Key).ToList();

            if (devicesToUpdate.Any())
            {
                store.Dispatch(new UpdatableDevicePerformUpdate(devicesToUpdate));
            }
            else
            {
                log.With(nameof(DeviceUpdateViewModel), nameof(UpdateAllDevices)).Write($"No devices passed the {nameof(ShouldUpdateDevice)} test. Ignoring action dispatch.");
            }
        }

        private bool ShouldUpdateDevice(IUpdatableDeviceViewModel deviceViewModel)
        {
            return true;
        }

        private void UpdateCommandAllText()
        {
            // The text depends only on whether the count is zero; CommandUpdateAllText stays empty
            // until the first count arrives through SetNewUpdatingDeviceCount.
            string commandText = observableUpdatingDeviceCount.Value == 0
                                     ? textProvider.Text("device_updates_update_all_normal", "Update All")
                                     : textProvider.Text("device_updates_update_all_busy", "Updating...");
            observableUpdateAllText.OnNext(commandText);
            RaisePropertyChanged(() => CommandUpdateAllText);
        }

        public bool TabSelected
        {
            // Reads and writes the selection flag on the navigation parameters and raises no
            // property change.
            get => Parameters.Selected;
            set => Parameters.Selected = value;
        }

        public string Title => textProvider.Text(kTabName, "Firmware Updates");

        public IObservable<bool> TabLoaded => tabLoaded;

        /// <summary>
        /// Immutable snapshot of the key, product id and room name, used to order the device
        /// entries and create their child view models.
        /// </summary>
        private class DeviceWithUpdateInfo
        {
            public DeviceWithUpdateInfo(string macAddress, string productId, string roomName)
            {
                MacAddress = macAddress;
                ProductId = productId;
                RoomName = roomName;
            }

            public string RoomName { get; }
            public string MacAddress { get; }
            public string ProductId { get; }
        }
    }
}
