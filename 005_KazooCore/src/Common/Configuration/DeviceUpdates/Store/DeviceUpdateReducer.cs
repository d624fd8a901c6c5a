/*
 * Reduces the device-update slice of state. PrepareForStartup replaces the slice with an empty
 * one. UpdatableDeviceChanged replaces a player's entry but keeps its worker status. A
 * worker-status action rewrites only the status of a player already in the slice.
 */
using Core.Common.Configuration.DeviceUpdates.Actions;
using ohLog;
using Redux;

namespace Core.Common.Configuration.DeviceUpdates.Store
{
    /// <summary>
    /// Applies the device-update actions to the DeviceUpdates slice; other actions leave it as it is.
    /// </summary>
    public class DeviceUpdateReducer
    {
        private readonly ILog log;

        public DeviceUpdateReducer(ILog log)
        {
            this.log = log;
        }

        public DeviceUpdateState Reduce(DeviceUpdateState state, IAction action)
        {
            if (action is PrepareForStartup)
            {
                // Every player is dropped here; each player comes back only when its next
                // UpdatableDeviceChanged arrives.
                return new DeviceUpdateState();
            }

            var changed = action as UpdatableDeviceChanged;
            if (changed != null)
            {
                DeviceState previous;
                // A device change carries no worker status, so the previous one is kept and a
                // newly seen player starts at none. For example, a player that is updating stays
                // updating when its details change.
                var status = state.Devices.TryGetValue(changed.MacAddress, out previous) ? previous.UpdateWorkerStatus : EUpdateWorkerStatus.eUpdateWorkerStatus_none;
                var device = new DeviceState(changed.ProductInformation, changed.PendingUpdateState, changed.IsAvailable, changed.SupportsUpdating, changed.UpdateCheckStatus, status);
                return new DeviceUpdateState(state.Devices.SetItem(changed.MacAddress, device));
            }

            var worker = action as UpdatableDeviceWorkerStatusChanged;
            if (worker != null)
            {
                DeviceState previous;
                // A status for a player the slice has never seen is logged and dropped, and the
                // same instance is returned.
                if (!state.Devices.TryGetValue(worker.MacAddress, out previous))
                {
                    log.Write($"DeviceUpdateReducer: no device {worker.MacAddress} for worker status {worker.Status}");
                    return state;
                }
                log.Write($"DeviceUpdateReducer: {worker.MacAddress} {worker.Status}");
                return new DeviceUpdateState(state.Devices.SetItem(worker.MacAddress, previous.WithWorkerStatus(worker.Status)));
            }

            // Returning the same instance lets selectors on the slice see that nothing changed.
            return state;
        }
    }
}
