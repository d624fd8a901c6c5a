/*
 * Watches one update proxy: its version and three statuses, an event raised on change, and a
 * cancellable wait that yields the proxy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ohOs.Topology.Updates;

namespace teldaBex.DeviceUpdates.Components
{
	internal interface IProxyUpdateWatcher
	{
		int ProxyVersion { get; }

		IJobStatus JobStatus { get; }

    	IExecutorStatus ExecutorStatus { get; }

		ISoftwareStatus SoftwareStatus { get; }

		event EventHandler<EventArgs> EventChanged;

		Task<IProxyUpdate> WaitForProxy(CancellationToken token);
	}

	public enum EUpdateStatus
	{
		Timeout,
		Failure,
		TemporarilyUnavailable,
		Success
	}
}
