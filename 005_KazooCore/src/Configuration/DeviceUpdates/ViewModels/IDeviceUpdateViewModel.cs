namespace Kazoo.Core.Configuration.DeviceUpdates.ViewModels
{
    /// <summary>
    /// Marks the settings tab that lists player firmware updates.
    /// </summary>
    public interface IDeviceUpdateViewModel
    {
    }

    /// <summary>
    /// What the firmware updates tab shows.
    /// </summary>
    public enum EDeviceUpdateState
    {
        NoSystems,
        MustUseKonfig,
        NoUpdateAvailable,
        UpdateAvailable
    }
}
