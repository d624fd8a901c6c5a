/*
 * Updatable device extended internally with its update proxy and a timed boot into the other mode.
 */
using System;
using System.Threading.Tasks;
using teldaBex.Common;
using ohOs.Topology.Updates;
using CyreTro.Os.App;

namespace teldaBex.DeviceUpdates
{
	internal interface IInternalUpdatableDevice : IUpdatableDevice
	{
		IProxyUpdate ProxyUpdate { get; }

		Task<bool> BootIntoOtherMode(TimeSpan waitTimeout);
	}
}
