using System.Collections.Generic;
using Redux;
using teldaBex.DeviceUpdates;

namespace Core.Common.Configuration.DeviceUpdates.Store
{
    /// <summary>
    /// Asks for the firmware of the listed players (by MAC address) to be updated.
    /// </summary>
    public class UpdatableDevicePerformUpdate : IAction
    {
        public UpdatableDevicePerformUpdate(List<string> macAddresses)
        {
            MacAddresses = macAddresses;
        }

        public List<string> MacAddresses { get; private set; }
    }

    /// <summary>
    /// A player's details, presence or update check changed.
    /// </summary>
    public class UpdatableDeviceChanged : IAction
    {
        public UpdatableDeviceChanged(string macAddress, ProductInformation productInformation, PendingUpdateState pendingUpdateState, bool isAvailable, bool supportsUpdating, EUpdateCheckStatus updateCheckStatus)
        {
            MacAddress = macAddress;
            ProductInformation = productInformation;
            PendingUpdateState = pendingUpdateState;
            IsAvailable = isAvailable;
            SupportsUpdating = supportsUpdating;
            UpdateCheckStatus = updateCheckStatus;
        }

        public string MacAddress { get; private set; }
        public ProductInformation ProductInformation { get; private set; }
        public PendingUpdateState PendingUpdateState { get; private set; }
        public bool IsAvailable { get; private set; }
        public bool SupportsUpdating { get; private set; }
        public EUpdateCheckStatus UpdateCheckStatus { get; private set; }
    }

    /// <summary>
    /// A player's update started or ended.
    /// </summary>
    public class UpdatableDeviceWorkerStatusChanged : IAction
    {
        public UpdatableDeviceWorkerStatusChanged(string macAddress, EUpdateWorkerStatus status)
        {
            MacAddress = macAddress;
            Status = status;
        }

        public string MacAddress { get; private set; }
        public EUpdateWorkerStatus Status { get; private set; }
    }
}

namespace Core.Common.Configuration.DeviceUpdates.Actions
{
    /// <summary>
    /// Dispatched once when the app starts: no update from an earlier run is still going.
    /// </summary>
    public class PrepareForStartup : IAction
    {
    }
}
