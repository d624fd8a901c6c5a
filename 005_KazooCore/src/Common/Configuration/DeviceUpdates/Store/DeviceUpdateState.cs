/*
 * Immutable value types for the device-update slice of the app state. DeviceUpdateState wraps an
 * immutable dictionary from MAC address to DeviceState. A DeviceState holds a player's product
 * details, any pending firmware version, availability, updatability, check status and worker
 * status. WithWorkerStatus copies a DeviceState with only the worker status changed. No member
 * here changes a value after construction, so a changed player always produces new DeviceState and
 * DeviceUpdateState objects.
 */
using System.Collections.Immutable;
using teldaBex.DeviceUpdates;

namespace Core.Common.Configuration.DeviceUpdates.Store
{
    public interface IAppState
    {
        uint Version { get; }
    }

    /// <summary>
    /// The status is none until an update is started, updating while it runs, and one of the three
    /// end states once its result is known.
    /// </summary>
    public enum EUpdateWorkerStatus
    {
        eUpdateWorkerStatus_none,
        eUpdateWorkerStatus_updating,
        eUpdateWorkerStatus_success,
        eUpdateWorkerStatus_failedInternalError,
        eUpdateWorkerStatus_failedNetworkError
    }

    /// <summary>
    /// The firmware-update slice of the app state: every updatable player seen, by MAC address.
    /// A change gives a new instance; an unchanged slice keeps its instance.
    /// </summary>
    public class DeviceUpdateState
    {
        /// <summary>
        /// Builds an empty map, which is the slice after PrepareForStartup.
        /// </summary>
        public DeviceUpdateState()
            : this(ImmutableDictionary<string, DeviceState>.Empty)
        {
        }

        public DeviceUpdateState(ImmutableDictionary<string, DeviceState> devices)
        {
            Devices = devices;
        }

        /// <summary>
        /// Keyed by MAC address, the same key the device-update actions carry.
        /// </summary>
        public ImmutableDictionary<string, DeviceState> Devices { get; private set; }
    }

    /// <summary>
    /// What is known of one player: its details, whether it is on the network, whether it can be
    /// updated and has an update, and how its update went.
    /// </summary>
    public class DeviceState
    {
        public DeviceState(ProductInformation productInformation, PendingUpdateState pendingUpdateState, bool isAvailable, bool supportsUpdating, EUpdateCheckStatus updateCheckStatus, EUpdateWorkerStatus updateWorkerStatus)
        {
            ProductInformation = productInformation;
            PendingUpdateState = pendingUpdateState;
            IsAvailable = isAvailable;
            SupportsUpdating = supportsUpdating;
            UpdateCheckStatus = updateCheckStatus;
            UpdateWorkerStatus = updateWorkerStatus;
        }

        public ProductInformation ProductInformation { get; private set; }
        public PendingUpdateState PendingUpdateState { get; private set; }
        public bool IsAvailable { get; private set; }
        public bool SupportsUpdating { get; private set; }
        public EUpdateCheckStatus UpdateCheckStatus { get; private set; }
        public EUpdateWorkerStatus UpdateWorkerStatus { get; private set; }

        /// <summary>
        /// Copies every other field unchanged; used when an update starts or ends.
        /// </summary>
        public DeviceState WithWorkerStatus(EUpdateWorkerStatus status)
        {
            return new DeviceState(ProductInformation, PendingUpdateState, IsAvailable, SupportsUpdating, UpdateCheckStatus, status);
        }
    }

    /// <summary>
    /// A snapshot of a player's product details as reported by the watcher; CurrentFirmwareVersion
    /// receives its software version.
    /// </summary>
    public class ProductInformation
    {
        public ProductInformation(string udn, string roomName, string deviceName, string model, string productId, string productImage, string currentFirmwareVersion)
        {
            Udn = udn;
            RoomName = roomName;
            DeviceName = deviceName;
            Model = model;
            ProductId = productId;
            ProductImage = productImage;
            CurrentFirmwareVersion = currentFirmwareVersion;
        }

        public string Udn { get; private set; }
        public string RoomName { get; private set; }
        public string DeviceName { get; private set; }
        public string Model { get; private set; }
        public string ProductId { get; private set; }
        public string ProductImage { get; private set; }
        public string CurrentFirmwareVersion { get; private set; }
    }

    /// <summary>
    /// A DeviceState holds null here when the device reported no update information.
    /// </summary>
    public class PendingUpdateState
    {
        public PendingUpdateState(string newFirmwareVersion)
        {
            NewFirmwareVersion = newFirmwareVersion;
        }

        public string NewFirmwareVersion { get; private set; }
    }
}
