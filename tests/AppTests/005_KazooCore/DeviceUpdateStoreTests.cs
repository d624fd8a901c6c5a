using System.Linq;
using Core.Common.Configuration.DeviceUpdates.Actions;
using Core.Common.Configuration.DeviceUpdates.Store;
using Kazoo.Core.Redux;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using Redux;
using teldaBex.DeviceUpdates;
using Xunit;

namespace AppTests.KazooCore
{
    /// <summary>
    /// The app's store as Application builds it: the device-update reducer behind the middleware.
    /// </summary>
    public class DeviceUpdateStoreTests
    {
        private static UpdatableDeviceChanged Seen(string aMac, bool aAvailable)
        {
            return new UpdatableDeviceChanged(aMac, new ProductInformation("uuid-" + aMac, "Kitchen", "Kitchen DS", "DS", "1", null, "4.80.1"),
                new PendingUpdateState("4.90.2"), aAvailable, true, EUpdateCheckStatus.UpdateAvailable);
        }

        [Fact]
        public void AnUpdateOutlivesThePlayerRestartingAndStartupClearsIt()
        {
            MvxSimpleIoCContainer.Initialize();
            var log = new ohLog.Log();
            Mvx.RegisterSingleton<ohLog.ILog>(log);
            var store = new Store<AppState>(AppReducer.Create(log).RootReducer, new AppState(), AppMiddleware.Create().ToArray());

            // Dispatched before any device-update manager is registered, as Application does.
            store.Dispatch(new PrepareForStartup());
            store.Dispatch(Seen("mac1", true));
            store.Dispatch(new UpdatableDeviceWorkerStatusChanged("mac1", EUpdateWorkerStatus.eUpdateWorkerStatus_updating));
            // The player leaves the network to restart into the new firmware.
            store.Dispatch(Seen("mac1", false));

            var device = store.GetState().DeviceUpdates.Devices["mac1"];
            Assert.False(device.IsAvailable);
            Assert.Equal(EUpdateWorkerStatus.eUpdateWorkerStatus_updating, device.UpdateWorkerStatus);
            Assert.Equal("4.90.2", device.PendingUpdateState.NewFirmwareVersion);

            // A result for a player never seen changes nothing.
            var before = store.GetState().DeviceUpdates;
            store.Dispatch(new UpdatableDeviceWorkerStatusChanged("mac2", EUpdateWorkerStatus.eUpdateWorkerStatus_success));
            Assert.Same(before, store.GetState().DeviceUpdates);

            store.Dispatch(new PrepareForStartup());
            Assert.Empty(store.GetState().DeviceUpdates.Devices);
            MvxSimpleIoCContainer.Initialize();
        }
    }
}
