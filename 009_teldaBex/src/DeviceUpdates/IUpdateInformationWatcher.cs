/*
 * Disposable source of a watchable update-check status and the watchable update information it
 * holds.
 */
using System;
using teldaBex.DeviceUpdates.Model;
using CyreTro.Os.App;

namespace teldaBex.DeviceUpdates
{
	public interface IUpdateInformationWatcher : IDisposable
	{
		IWatchable<teldaBex.DeviceUpdates.EUpdateCheckStatus> UpdateCheckStatus { get; }

		IWatchable<IUpdateInformation> UpdateInformation { get; }
	}
}
