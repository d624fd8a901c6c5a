/*
 * Disposable watcher exposing the current configurable devices as an unordered watchable set.
 */
using System;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration
{
	public interface IConfigurableDeviceWatcher : IDisposable
	{
		IWatchableUnordered<IConfigurableDevice> Devices { get; }
	}
}
