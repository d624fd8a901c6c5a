/*
 * Turns the device's service actions into C# calls. Each Sync method creates a helper for its
 * action, hands the helper's completion callback to the matching Begin method, blocks on Wait,
 * calls ReportError, and then reads any outputs from the helper. Each Begin method only passes the
 * action name to InvokeAction. Each End method passes the handle to EndInvocation, and the three
 * string-returning actions also read a named output string from the result.
 */
using System;

namespace CyreTro.Net.ControlPoint.Proxies
{
	/// <summary>
	/// Proxy for the belbe.tix:Exakt2:2 service of a player. Each action comes in three forms:
	/// SyncX blocks until the device answers; BeginX starts it and calls back; EndX, called from
	/// that callback with its handle, reads the outputs. A failed action throws ProxyError.
	/// </summary>
	public class CpProxyBelbeTixExakt22 : CpProxy
	{
		/// <summary>
		/// The domain, the service name and version 2 passed to the base choose which of aDevice's
		/// services every action here is sent to.
		/// </summary>
		public CpProxyBelbeTixExakt22(CpDevice aDevice)
			: base("belbe.tix", "Exakt2", 2, aDevice)
		{
		}

		public void SyncUpdateBlocking()
		{
			// The helper owns the callback given to Begin, so the helper must be created first and
			// must stay alive until Wait returns.
			SyncUpdateBlockingBelbeTixExakt22 sync = new SyncUpdateBlockingBelbeTixExakt22(this);
			BeginUpdateBlocking(sync.AsyncComplete());
			sync.Wait();
			// This step comes after Wait so the error reflects the finished action; a void action
			// has nothing to read afterwards.
			sync.ReportError();
		}

		public void BeginUpdateBlocking(CallbackAsyncComplete aCallback)
		{
			InvokeAction("UpdateBlocking", aCallback);
		}

		public void EndUpdateBlocking(IntPtr aAsyncHandle)
		{
			// Even with no outputs, the invocation is still ended here, so a failure reported for
			// it is raised to the caller.
			EndInvocation(aAsyncHandle);
		}

		public void SyncGetUpdateStatus(out string aUpdateStatus)
		{
			SyncGetUpdateStatusBelbeTixExakt22 sync = new SyncGetUpdateStatusBelbeTixExakt22(this);
			BeginGetUpdateStatus(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
			// The output is read only after ReportError, so a value is never taken from a failed
			// invocation.
			aUpdateStatus = sync.UpdateStatus();
		}

		public void BeginGetUpdateStatus(CallbackAsyncComplete aCallback)
		{
			InvokeAction("GetUpdateStatus", aCallback);
		}

		public void EndGetUpdateStatus(IntPtr aAsyncHandle, out string aUpdateStatus)
		{
			// The output is looked up by its argument name, so the string must match the name in
			// the service description exactly.
			aUpdateStatus = EndInvocation(aAsyncHandle).OutputString("UpdateStatus");
		}

		public void SyncGetChannelMap(out string aChannelMap)
		{
			SyncGetChannelMapBelbeTixExakt22 sync = new SyncGetChannelMapBelbeTixExakt22(this);
			BeginGetChannelMap(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
			aChannelMap = sync.ChannelMap();
		}

		public void BeginGetChannelMap(CallbackAsyncComplete aCallback)
		{
			InvokeAction("GetChannelMap", aCallback);
		}

		public void EndGetChannelMap(IntPtr aAsyncHandle, out string aChannelMap)
		{
			aChannelMap = EndInvocation(aAsyncHandle).OutputString("ChannelMap");
		}

		public void SyncGetAudioChannels(out string aAudioChannels)
		{
			SyncGetAudioChannelsBelbeTixExakt22 sync = new SyncGetAudioChannelsBelbeTixExakt22(this);
			BeginGetAudioChannels(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
			aAudioChannels = sync.AudioChannels();
		}

		public void BeginGetAudioChannels(CallbackAsyncComplete aCallback)
		{
			InvokeAction("GetAudioChannels", aCallback);
		}

		public void EndGetAudioChannels(IntPtr aAsyncHandle, out string aAudioChannels)
		{
			aAudioChannels = EndInvocation(aAsyncHandle).OutputString("AudioChannels");
		}

		public void SyncApplyUpdate()
		{
			SyncApplyUpdateBelbeTixExakt22 sync = new SyncApplyUpdateBelbeTixExakt22(this);
			BeginApplyUpdate(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
		}

		public void BeginApplyUpdate(CallbackAsyncComplete aCallback)
		{
			InvokeAction("ApplyUpdate", aCallback);
		}

		public void EndApplyUpdate(IntPtr aAsyncHandle)
		{
			EndInvocation(aAsyncHandle);
		}

		public void SyncPlayTestTrack()
		{
			SyncPlayTestTrackBelbeTixExakt22 sync = new SyncPlayTestTrackBelbeTixExakt22(this);
			BeginPlayTestTrack(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
		}

		public void BeginPlayTestTrack(CallbackAsyncComplete aCallback)
		{
			InvokeAction("PlayTestTrack", aCallback);
		}

		public void EndPlayTestTrack(IntPtr aAsyncHandle)
		{
			EndInvocation(aAsyncHandle);
		}

		public void SyncClearTestTrack()
		{
			SyncClearTestTrackBelbeTixExakt22 sync = new SyncClearTestTrackBelbeTixExakt22(this);
			BeginClearTestTrack(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
		}

		public void BeginClearTestTrack(CallbackAsyncComplete aCallback)
		{
			InvokeAction("ClearTestTrack", aCallback);
		}

		public void EndClearTestTrack(IntPtr aAsyncHandle)
		{
			EndInvocation(aAsyncHandle);
		}

		public void SyncBootIntegratedDevicesToFallback()
		{
			SyncBootIntegratedDevicesToFallbackBelbeTixExakt22 sync = new SyncBootIntegratedDevicesToFallbackBelbeTixExakt22(this);
			BeginBootIntegratedDevicesToFallback(sync.AsyncComplete());
			sync.Wait();
			sync.ReportError();
		}

		public void BeginBootIntegratedDevicesToFallback(CallbackAsyncComplete aCallback)
		{
			InvokeAction("BootIntegratedDevicesToFallback", aCallback);
		}

		public void EndBootIntegratedDevicesToFallback(IntPtr aAsyncHandle)
		{
			EndInvocation(aAsyncHandle);
		}
	}
} // CyreTro.Net.ControlPoint.Proxies
