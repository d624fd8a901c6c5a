/*
 * Connects the updatable-device watcher, the Redux store and the notification manager. Each newly
 * seen player is kept by MAC address, and its five observable properties are combined into
 * UpdatableDeviceChanged actions for the store. UpdateDevices looks players up in that same map,
 * marks each one updating, and dispatches the outcome when the device's update task ends. A store
 * selection of whether any available, updatable player has an update drives a notice. Watcher
 * creation, update runs and notice handling are scheduled on the watchable thread against
 * disposeHandler, which Dispose disposes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Core.Common.Configuration.DeviceUpdates.Store;
using Kazoo.Core.Common.Notifications;
using Kazoo.Core.Redux;
using ohLog;
using Redux;
using teldaBex.DeviceUpdates;
using teldaBex.DeviceUpdates.Components;
using CyreTro.Os.App;

namespace Core.Common.Configuration.DeviceUpdates
{
    /// <summary>
    /// Carries out the firmware updates the store asks for.
    /// </summary>
    public interface IDeviceUpdateManager
    {
        void UpdateDevices(IEnumerable<string> macAddresses);
    }

    /// <summary>
    /// Feeds the store with every updatable player the watcher finds, runs the updates asked for
    /// and records their outcome, and tells the user when updates are available; acting on that
    /// notice opens the updates view.
    /// </summary>
    public class DeviceUpdateManager : IDeviceUpdateManager, IDisposable
    {
        /// <summary>
        /// A fixed id lets DismissNotification remove the same notice that ShowNotification posted.
        /// </summary>
        private const uint kUpdatesAvailableNotificationId = 0x44550001;

        private readonly IWatchableThread thread;
        private readonly ILog log;
        private readonly IStore<AppState> store;
        private readonly ILocalisedTextProvider textProvider;
        private readonly INotificationManager notificationManager;
        private readonly Action navigateToUpdates;
        private readonly DisposeHandler disposeHandler = new DisposeHandler();
        /// <summary>
        /// Keyed by MAC address. An entry is added the first time the watcher reports that player
        /// and is removed only by Dispose.
        /// </summary>
        private readonly Dictionary<string, IUpdatableDevice> devices = new Dictionary<string, IUpdatableDevice>();
        /// <summary>
        /// Holds one combined subscription per entry in devices; all of them are disposed in
        /// Dispose.
        /// </summary>
        private readonly List<IDisposable> deviceSubscriptions = new List<IDisposable>();
        private readonly IDisposable updatesAvailableSubscription;
        private IDisposable devicesWatcher;
        /// <summary>
        /// Records whether this instance is showing the notice, so a false selection dismisses only
        /// a notice it put up.
        /// </summary>
        private bool updatesNotified;

        public DeviceUpdateManager(IUpdatableDeviceWatcher watcher, IWatchableThread thread, ILog log, IStore<AppState> store,
            ILocalisedTextProvider textProvider, INotificationManager notificationManager, Action navigateToUpdates)
        {
            this.thread = thread;
            this.log = log;
            this.store = store;
            this.textProvider = textProvider;
            this.notificationManager = notificationManager;
            this.navigateToUpdates = navigateToUpdates;

            // The watcher handle is stored for Dispose. If this scheduled work never runs,
            // devicesWatcher stays null, which is why Dispose uses a null-conditional call.
            thread.ScheduleWhenNotDisposed(disposeHandler, () => devicesWatcher = watcher.Devices.CreateWatcher(OnDevicesChanged));

            // The selection is recomputed on every state change, and DistinctUntilChanged passes
            // on only changes. For example, the values true, true, false show the notice once and
            // then dismiss it once.
            updatesAvailableSubscription = store.Select(state => state.DeviceUpdates.Devices.Values.Any(d => d.IsAvailable && d.SupportsUpdating && d.UpdateCheckStatus == EUpdateCheckStatus.UpdateAvailable))
                                                .DistinctUntilChanged()
                                                .Subscribe(available => thread.ScheduleWhenNotDisposed(disposeHandler, () => OnUpdatesAvailable(available)));
        }

        public void UpdateDevices(IEnumerable<string> macAddresses)
        {
            // The caller's sequence is copied now, so later changes to it do not affect the work
            // scheduled on the thread.
            var macs = macAddresses.ToList();
            thread.ScheduleWhenNotDisposed(disposeHandler, () =>
            {
                foreach (var mac in macs)
                {
                    IUpdatableDevice device;
                    // An unknown MAC is logged and skipped; the other listed players still go
                    // ahead.
                    if (!devices.TryGetValue(mac, out device))
                    {
                        log.Write($"DeviceUpdateManager: no updatable device {mac}");
                        continue;
                    }
                    // This is dispatched before the update starts, so the store shows the player
                    // as updating while the task runs.
                    store.Dispatch(new UpdatableDeviceWorkerStatusChanged(mac, EUpdateWorkerStatus.eUpdateWorkerStatus_updating));
                    // The continuation runs however the task ends. A faulted or cancelled task is
                    // logged and recorded as an internal error.
                    device.UpdateDevice().ContinueWith(t =>
                    {
                        var status = EUpdateWorkerStatus.eUpdateWorkerStatus_failedInternalError;
                        if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                        {
                            // Success maps to success, Timeout and TemporarilyUnavailable map to a
                            // network error, and any other result maps to an internal error.
                            status = t.Result == EUpdateStatus.Success ? EUpdateWorkerStatus.eUpdateWorkerStatus_success
                                   : t.Result == EUpdateStatus.Timeout || t.Result == EUpdateStatus.TemporarilyUnavailable ? EUpdateWorkerStatus.eUpdateWorkerStatus_failedNetworkError
                                   : EUpdateWorkerStatus.eUpdateWorkerStatus_failedInternalError;
                        }
                        else
                        {
                            log.Write($"DeviceUpdateManager: update of {mac} failed", t.Exception);
                        }
                        // The continuation is not bound to the watchable thread, so the result
                        // dispatch is scheduled back onto it.
                        thread.ScheduleWhenNotDisposed(disposeHandler, () => store.Dispatch(new UpdatableDeviceWorkerStatusChanged(mac, status)));
                    });
                }
            });
        }

        private void OnDevicesChanged(IEnumerable<IUpdatableDevice> aDevices)
        {
            // Only MACs not already held are taken, so a repeated list adds no second
            // subscription. Players missing from a later list keep their entries.
            foreach (var device in aDevices.Where(d => !devices.ContainsKey(d.MacAddress)))
            {
                devices.Add(device.MacAddress, device);
                // CombineLatest first emits once all five sources have produced a value, and then
                // emits on any change. A null UpdateInformation gives a null PendingUpdateState.
                deviceSubscriptions.Add(Observable.CombineLatest(
                    device.ProductInformation.ToObservable(), device.IsDeviceAvailable.ToObservable(), device.SupportsUpdating.ToObservable(),
                    device.UpdateCheckStatus.ToObservable(), device.UpdateInformation.ToObservable(),
                    (info, available, supports, check, update) => new UpdatableDeviceChanged(device.MacAddress,
                        new ProductInformation(info.Udn, info.Room, info.Name, info.Model, info.ProductId, info.ProductImage, info.SoftwareVersion),
                        update == null ? null : new PendingUpdateState(update.NewFirmwareVersion), available, supports, check))
                    .Subscribe(action => store.Dispatch(action)));
            }
        }

        private void OnUpdatesAvailable(bool available)
        {
            if (available)
            {
                // The notice can be dismissed and lasts ten seconds; acting on it calls
                // navigateToUpdates.
                notificationManager.ShowNotification(new Notification(kUpdatesAvailableNotificationId, this, ENotificationPriority.Information,
                    textProvider.Text("device_updates_available", "Firmware updates are available for your players"),
                    ENotificationOptions.Dismissable, TimeSpan.FromSeconds(10), n => navigateToUpdates()));
                updatesNotified = true;
            }
            else if (updatesNotified)
            {
                notificationManager.DismissNotification(kUpdatesAvailableNotificationId);
                updatesNotified = false;
            }
        }

        public void Dispose()
        {
            // The store subscription is disposed first, so no new notice work is queued while the
            // rest is torn down.
            updatesAvailableSubscription.Dispose();
            // disposeHandler is disposed before the maps are cleared, so scheduled work guarded by
            // it is cut off first.
            thread.Execute(() =>
            {
                disposeHandler.Dispose();
                devicesWatcher?.Dispose();
                foreach (var subscription in deviceSubscriptions)
                {
                    subscription.Dispose();
                }
                deviceSubscriptions.Clear();
                devices.Clear();
            });
        }
    }
}
