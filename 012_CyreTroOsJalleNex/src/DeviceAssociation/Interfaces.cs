using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.Os.JalleNex.DeviceAssociation
{
    /// <summary>
    /// A device associated with the signed-in account, as the account service lists it.
    /// </summary>
    public interface IAssociatedDevice
    {
        string Id { get; }
        string SerialNumber { get; }
        string Name { get; }
        string ModelName { get; }
        string ManufacturerName { get; }
        string ProductImageUri { get; }
        Task Disassociate();
    }

    public interface IAssociatedDevicesListener
    {
        IWatchable<IEnumerable<IAssociatedDevice>> Devices { get; }
        void CheckNow();
    }

    /// <summary>
    /// A product on the network merged with its account record (either may be missing).
    /// </summary>
    public interface IAssociatedLocalDevice : IDisposable
    {
        string ProductId { get; }
        string ModelName { get; }
        string ManufacturerName { get; }
        string ProductImageUri { get; }
        IWatchable<ECloudAssociationState> AssociationState { get; }
        IWatchable<bool> IsConnected { get; }
        Task Associate();
        Task Disassociate();
    }

    public interface IAssociatedLocalDeviceCollection : IDisposable
    {
        IWatchable<IEnumerable<IAssociatedLocalDevice>> Devices { get; }
    }

    /// <summary>
    /// The association state as the app shows it. NotReady (no flag) is tested by equality; the
    /// others are flags: ToCurrentUser qualifies Associated, NotPresent marks a device that is only
    /// known from the account.
    /// </summary>
    [Flags]
    public enum ECloudAssociationState
    {
        NotReady = 0,
        NotSupported = 1,
        Associated = 2,
        NotAssociated = 4,
        Unclaimed = 8,
        ToCurrentUser = 16,
        NotPresent = 32
    }

    /// <summary>
    /// The association status a player's cloud service reports, parsed from its string.
    /// </summary>
    public enum EAssociationState
    {
        Unknown,
        Associated,
        NotAssociated,
        Unclaimed
    }
}
