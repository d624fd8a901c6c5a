/*
 * Device that can be updated: main and fallback flags, watchable update support, check status and
 * update information, and an UpdateDevice call returning an EUpdateStatus.
 */
using System.Threading.Tasks;
using teldaBex.Common;
using teldaBex.DeviceUpdates.Components;
using teldaBex.DeviceUpdates.Model;
using ohOs.Topology.Updates;
using CyreTro.Os.App;

namespace teldaBex.DeviceUpdates
{
	public interface IUpdatableDevice : IProduct
	{
		bool IsInMain { get; }

		bool IsInFallback { get; }

		IWatchable<bool> SupportsUpdating { get; }

		IWatchable<EUpdateCheckStatus> UpdateCheckStatus { get; }

		IWatchable<IUpdateInformation> UpdateInformation { get; }

		Task<EUpdateStatus> UpdateDevice();
	}

	public enum EUpdateCheckStatus
	{
		Unknown,
		Checking,
		CheckingFailed,
		UpdateAvailable,
		NoUpdates
	}
}
