/*
 * Disposable watcher exposing the current updatable devices as an unordered watchable set.
 */
using System;
using CyreTro.Os.App;

namespace teldaBex.DeviceUpdates
{
	public interface IUpdatableDeviceWatcher : IDisposable
	{
		IWatchableUnordered<IUpdatableDevice> Devices { get; }
	}
}
