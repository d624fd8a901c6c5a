using System;
using ohAutoUpdate;
using CyreTro.Os.App;
using CyreTro.Xen;

namespace Kazoo.Core
{
    /// <summary>
    /// The app's own update: check the feed, offer the update found and apply it where the platform
    /// allows (ModelAutoUpdate, or the mocking server's MockModelAutoUpdate).
    /// </summary>
    public interface IModelAutoUpdate
    {
        EReleaseQuality CurrentApplicationQuality { get; }
        IWatchableSetting<bool> BetaUpdates { get; }
        IWatchable<bool> UpdateAvailable { get; }
        AutoUpdateInfo AvailableUpdateDetails { get; }
        void CheckForUpdates(Action<AutoUpdateInfo> aCallback);
        bool CanApplyUpdate(AutoUpdateInfo aUpdateInfo);
        void ApplyUpdate(AutoUpdateInfo aUpdateInfo, Action<uint> aProgress, Action<bool> aCallback);
    }
}
