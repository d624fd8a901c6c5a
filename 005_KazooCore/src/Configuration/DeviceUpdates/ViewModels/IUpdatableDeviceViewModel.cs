/*
 * Defines the read-only data a firmware-update row binds to: the player's identity, room, model,
 * image, availability, the version on offer and how far its update has got.
 */
namespace Kazoo.Core.Configuration.DeviceUpdates.ViewModels
{
    /// <summary>
    /// One player row of the firmware updates tab.
    /// </summary>
    public interface IUpdatableDeviceViewModel
    {
        string MacAddress { get; }
        string ProductId { get; }
        string RoomName { get; }
        string DeviceName { get; }
        string ModelName { get; }
        string ProductImage { get; }
        bool IsDeviceAvailable { get; }
        string NewFirmwareVersion { get; }
        EUpdatableDeviceViewModelState ViewModelState { get; }
    }

    /// <summary>
    /// Unknown is the first member, so a default value of this enum reads as Unknown.
    /// </summary>
    public enum EUpdatableDeviceViewModelState
    {
        Unknown,
        UpdateAvailable,
        Updating,
        UpdateFailed,
        UpdateSuccess
    }
}
