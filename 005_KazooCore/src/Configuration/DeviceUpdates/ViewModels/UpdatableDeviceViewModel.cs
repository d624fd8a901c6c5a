/*
 * Represents one device in the updates list and keeps its display properties in step with the
 * store entry keyed by its MAC address. The constructor subscribes to the store, and each distinct
 * entry is applied on the watchable thread unless the view model has been disposed. Applying an
 * entry copies the product information and availability, then derives an
 * EUpdatableDeviceViewModelState from the check and worker statuses. Each real change of that
 * state is reported to the owner through the callback, along with the MAC address.
 */
using System;
using System.Reactive.Linq;
using Core.Common.Configuration.DeviceUpdates.Store;
using teldaBex.DeviceUpdates;
using Kazoo.Core.Redux;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using Redux;
using MvvmCross.Platform;
using ohLog;

namespace Kazoo.Core.Configuration.DeviceUpdates.ViewModels
{
    internal class UpdatableDeviceViewModel : MvxViewModel, IUpdatableDeviceViewModel, IDisposable
    {
        private readonly ILog log;
        private readonly IDisposable storeSubscription;
        /// <summary>
        /// Supplied by the owner and invoked with MacAddress only when ViewModelState actually
        /// changes value.
        /// </summary>
        private readonly Action<string> onStateChangedCallback;
        private readonly IWatchableThread watchableThread;
        private readonly DisposeHandler disposeHandler;

        private string roomName;
        private string deviceName;
        private string modelName;
        private string productImage;
        private bool isDeviceAvailable;
        private string newFirmwareVersion;
        private EUpdatableDeviceViewModelState viewModelState;

        public UpdatableDeviceViewModel(string deviceMacAddress, string deviceProductId, IStore<AppState> store, ILog log, Action<string> onStateChangedCallback)
        {
            watchableThread = Mvx.Resolve<IWatchableThread>();
            disposeHandler = new DisposeHandler();

            MacAddress = deviceMacAddress;
            ProductId = deviceProductId;

            this.log = log;
            this.onStateChangedCallback = onStateChangedCallback;

            storeSubscription = store.Select(state =>
                                      {
                                          // A MAC address missing from the store yields null,
                                          // which UpdateViewModel ignores, so the properties keep
                                          // their last values.
                                          state.DeviceUpdates.Devices.TryGetValue(MacAddress, out DeviceState state1);
                                          return state1;
                                      })
                                     .DistinctUntilChanged()
                                     .Subscribe(UpdateViewModel);
        }

        public string MacAddress { get; }
        public string ProductId { get; }

        public string RoomName
        {
            get { return roomName; }
            private set { SetProperty(ref roomName, value, nameof(RoomName)); }
        }

        public string DeviceName
        {
            get { return deviceName; }
            private set { SetProperty(ref deviceName, value, nameof(DeviceName)); }
        }

        public string ModelName
        {
            get { return modelName; }
            private set { SetProperty(ref modelName, value, nameof(ModelName)); }
        }

        public string ProductImage
        {
            get { return productImage; }
            private set { SetProperty(ref productImage, value, nameof(ProductImage)); }
        }

        public bool IsDeviceAvailable
        {
            get { return isDeviceAvailable; }
            private set { SetProperty(ref isDeviceAvailable, value, nameof(IsDeviceAvailable)); }
        }

        public string NewFirmwareVersion
        {
            get { return newFirmwareVersion; }
            private set { SetProperty(ref newFirmwareVersion, value, nameof(NewFirmwareVersion)); }
        }

        public EUpdatableDeviceViewModelState ViewModelState
        {
            get { return viewModelState; }
            private set
            {
                if (SetProperty(ref viewModelState, value, nameof(ViewModelState)))
                {
                    onStateChangedCallback?.Invoke(MacAddress);
                }
            }
        }

        public void UpdateViewModel(DeviceState stateForeDevice)
        {
            watchableThread.ScheduleWhenNotDisposed(disposeHandler, () =>
             {
                 try
                 {
                     if (stateForeDevice != null)
                     {
                         RoomName = stateForeDevice.ProductInformation.RoomName;
                         DeviceName = stateForeDevice.ProductInformation.DeviceName;
                         ModelName = stateForeDevice.ProductInformation.Model;
                         ProductImage = stateForeDevice.ProductInformation.ProductImage;
                         IsDeviceAvailable = stateForeDevice.IsAvailable;
                         // The state, and with it the owner callback, is updated before
                         // NewFirmwareVersion is assigned.
                         CalculateViewModelState(stateForeDevice);
                         NewFirmwareVersion = stateForeDevice.PendingUpdateState?.NewFirmwareVersion;
                     }
                 }
                 catch (Exception ex)
                 {
                     log.With(nameof(UpdatableDeviceViewModel), nameof(UpdateViewModel)).Write($"Store subscription for device '{MacAddress}' failed.", ex);
                 }
             });
        }

        private void CalculateViewModelState(DeviceState deviceState)
        {
            // Precedence examples: a check result of UpdateAvailable with a failed worker gives
            // UpdateAvailable; UpdateAvailable while updating gives Updating; no available update
            // with worker success gives UpdateSuccess.
            if (deviceState.UpdateCheckStatus == EUpdateCheckStatus.UpdateAvailable &&
                deviceState.UpdateWorkerStatus != EUpdateWorkerStatus.eUpdateWorkerStatus_updating)
            {
                ViewModelState = EUpdatableDeviceViewModelState.UpdateAvailable;
                return;
            }

            if (deviceState.UpdateWorkerStatus != EUpdateWorkerStatus.eUpdateWorkerStatus_none)
            {
                switch (deviceState.UpdateWorkerStatus)
                {
                    case EUpdateWorkerStatus.eUpdateWorkerStatus_updating:
                        ViewModelState = EUpdatableDeviceViewModelState.Updating;
                        return;

                    case EUpdateWorkerStatus.eUpdateWorkerStatus_failedInternalError:
                    case EUpdateWorkerStatus.eUpdateWorkerStatus_failedNetworkError:
                        ViewModelState = EUpdatableDeviceViewModelState.UpdateFailed;
                        return;

                    case EUpdateWorkerStatus.eUpdateWorkerStatus_success:
                        ViewModelState = EUpdatableDeviceViewModelState.UpdateSuccess;
                        return;

                    // Worker statuses not named above leave the current state as it is rather than
                    // falling through to Unknown.
                    default:
                        return;
                }
            }

            // Reached only when the worker status is none and the check reports no available
            // update.
            ViewModelState = EUpdatableDeviceViewModelState.Unknown;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposeHandler is disposed first so that queued updates are skipped, and then the
            // store subscription ends; the owner calls this each time it rebuilds its list.
            if (disposing)
            {
                disposeHandler.Dispose();
                storeSubscription.Dispose();
            }
        }
    }
}
