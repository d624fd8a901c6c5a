/*
 * Wraps each action of CpProxyBelbeTixExakt22 in a small SyncProxyAction subclass whose
 * CompleteRequest override passes the async handle to the proxy's matching End method. Each class
 * keeps the proxy it was built with. The three classes that read a string store the End method's
 * out value in a field and return it from an accessor, so that accessor gives null until
 * CompleteRequest has run.
 */
using System;

namespace CyreTro.Net.ControlPoint.Proxies
{
	internal class SyncUpdateBlockingBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;

		public SyncUpdateBlockingBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		/// <summary>
		/// Finishes the blocking update for this handle; nothing is kept, so a normal return is the
		/// whole result and any exception from EndUpdateBlocking propagates to the caller.
		/// </summary>
		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			iService.EndUpdateBlocking(aAsyncHandle);
		}

	}

	internal class SyncGetUpdateStatusBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;
		/// <summary>
		/// Stays null until CompleteRequest assigns it through the out argument.
		/// </summary>
		private string iUpdateStatus;

		public SyncGetUpdateStatusBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		public string UpdateStatus()
		{
			return iUpdateStatus;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			// The out argument writes straight into the field, so UpdateStatus returns what the
			// proxy produced for this handle.
			iService.EndGetUpdateStatus(aAsyncHandle, out iUpdateStatus);
		}

	}

	internal class SyncGetChannelMapBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;
		private string iChannelMap;

		public SyncGetChannelMapBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		public string ChannelMap()
		{
			return iChannelMap;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			// Same pattern: ChannelMap reads the value assigned here.
			iService.EndGetChannelMap(aAsyncHandle, out iChannelMap);
		}

	}

	internal class SyncGetAudioChannelsBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;
		private string iAudioChannels;

		public SyncGetAudioChannelsBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		public string AudioChannels()
		{
			return iAudioChannels;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			// AudioChannels returns the string assigned here.
			iService.EndGetAudioChannels(aAsyncHandle, out iAudioChannels);
		}

	}

	internal class SyncApplyUpdateBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;

		public SyncApplyUpdateBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			// No output; completion alone is the result.
			iService.EndApplyUpdate(aAsyncHandle);
		}

	}

	internal class SyncPlayTestTrackBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;

		public SyncPlayTestTrackBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			iService.EndPlayTestTrack(aAsyncHandle);
		}

	}

	internal class SyncClearTestTrackBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;

		public SyncClearTestTrackBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			iService.EndClearTestTrack(aAsyncHandle);
		}

	}

	internal class SyncBootIntegratedDevicesToFallbackBelbeTixExakt22 : SyncProxyAction
	{
		private CpProxyBelbeTixExakt22 iService;

		public SyncBootIntegratedDevicesToFallbackBelbeTixExakt22(CpProxyBelbeTixExakt22 aProxy)
		{
			iService = aProxy;
		}

		protected override void CompleteRequest(IntPtr aAsyncHandle)
		{
			// Like the other output-free actions, only the End call runs.
			iService.EndBootIntegratedDevicesToFallback(aAsyncHandle);
		}

	}

} // CyreTro.Net.ControlPoint.Proxies
