/*
 * Wraps one device entry and exposes its update features: whether updating is supported, update
 * check status and info, running a firmware update, and rebooting between main and fallback mode.
 * When the underlying device changes, OnDeviceUpdated refreshes the mode wait handles, the
 * supports-updating watchable and the proxies, and passes the new update proxy on to the
 * information watcher and to any running update worker. Only one update worker exists at a time,
 * created under LockObject.
 */
using teldaBex.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using teldaBex.DeviceUpdates.Model;
using ohLog;
using CyreTro.Os;
using CyreTro.Os.App;
using ohOs.Topology.Updates;
using EUpdateStatus = teldaBex.DeviceUpdates.Components.EUpdateStatus;

namespace teldaBex.DeviceUpdates
{
    internal class UpdatableDevice : ProductBase, IInternalUpdatableDevice, IUpdatableDevice
    {
        /// <summary>
        /// Set while the device is in main mode or fallback mode respectively; BootIntoOtherMode
        /// waits on the one for the target mode.
        /// </summary>
        private readonly ManualResetEventSlim inMainWaitHandle;
        private readonly ManualResetEventSlim inFallbackWaitHandle;
        private readonly UpdateInformationWatcher updateWatcher;

        private readonly Watchable<bool> watchableSupportsUpdating;

        /// <summary>
        /// Non-null only while an update runs; its presence is what rejects a second UpdateDevice
        /// call.
        /// </summary>
        private Components.UpdateWorker updateWorker;

        public UpdatableDevice(IVolkanoDevice device, IWatchableThread thread, ILog log) : base(log, thread)
        {
            inMainWaitHandle = new ManualResetEventSlim(false);
            inFallbackWaitHandle = new ManualResetEventSlim(false);
            
            updateWatcher = new UpdateInformationWatcher(thread, log);
            
            watchableSupportsUpdating = new Watchable<bool>(Thread, "SupportsUpdating", false);
            
            UpdateUnderlyingDevice(device);
        }

        public bool IsInMain { get; private set; }

        public bool IsInFallback { get; private set; }

        public IWatchable<bool> SupportsUpdating => watchableSupportsUpdating;

        public IWatchable<EUpdateCheckStatus> UpdateCheckStatus => updateWatcher.UpdateCheckStatus;

        public IWatchable<IUpdateInformation> UpdateInformation => updateWatcher.UpdateInformation;

        /// <summary>
        /// Returns a cancelled task after disposal and a faulted task when an update is already
        /// running. Otherwise it runs the worker on the pool, and the continuation clears
        /// updateWorker so a later call can start again.
        /// </summary>
        public Task<EUpdateStatus> UpdateDevice()
        {
            var tcs = new TaskCompletionSource<EUpdateStatus>();

            if (!DisposeHandler.WhenNotDisposed(() => { }))
            {
                tcs.SetCanceled();
                return tcs.Task;;
            }

            lock (LockObject)
            {
                if (updateWorker != null)
                {
                    tcs.SetException(new Exception("Update is already in progress."));
                    return tcs.Task;
                }

                updateWorker = new Components.UpdateWorker(this, () => new Watchdog(Components.UpdateWorker.kDefaultWatchdogTimeout), Log);
                updateWorker.UpdateProxy(ProxyUpdate);

                var t = Task.Run(() => updateWorker.Update(), CancellationToken);
                return t.ContinueWith((tt) =>
                {
                    lock (LockObject)
                    {
                        // Disposed on the watchable thread, which owns the watchables it watches.
                        Thread.Schedule(updateWorker.Dispose);
                        updateWorker = null;
                    }

                    // A cancelled run is reported as Timeout. Result rethrows the fault of a
                    // failed run as an AggregateException.
                    if (tt.IsCanceled)
                    {
                        return EUpdateStatus.Timeout;
                    }

                    return tt.Result;
                }, CancellationToken);
            }
        }

        public IProxyUpdate ProxyUpdate { get; private set; }
        
        IProxyVolkano ProxyVolkano {get;set;}

        /// <summary>
        /// The boot command is sent under LockObject, but the wait happens outside it, so a slow
        /// mode change doesn't hold the lock. The result is true when the target mode's handle is
        /// set within waitTimeout. A device not in main is always sent to main. With no device
        /// present, nothing is sent and the result is false.
        /// </summary>
        public Task<bool> BootIntoOtherMode(TimeSpan waitTimeout)
        {
            return Task.Run(() =>
            {
                Func<bool> waitFunc = default(Func<bool>);

                lock (LockObject)
                {
                    if (DevicePresent)
                    {
                        if (IsInMain)
                        {
                            ProxyVolkano.BootToFallback();
                            waitFunc = () => inFallbackWaitHandle.Wait(waitTimeout);
                        }
                        else
                        {
                            ProxyVolkano.BootToMain();
                            waitFunc = () => inMainWaitHandle.Wait(waitTimeout);
                        }
                    }
                }

                if (waitFunc != default(Func<bool>))
                {
                    return waitFunc();
                }

                Log.With(nameof(UpdatableDevice), nameof(BootIntoOtherMode)).Write("Action ignored as device is null.");
                return false;
            });
        }

        /// <summary>
        /// Each step accepts a null device, meaning the device is gone.
        /// </summary>
        protected override void OnDeviceUpdated(IVolkanoDevice newDevice)
        {
            UpdateWaitHandles(newDevice);
            UpdateSupportsUpdating(newDevice);
            UpdateProxies(newDevice);
        }

        private void UpdateSupportsUpdating(IVolkanoDevice device)
        {
            // Updating needs both the device proxy and the update proxy; if either is missing, the
            // result is false.
            var supportsUpdating = device != null && device.ProxyVolkano != null && device.ProxyUpdate != null;
            watchableSupportsUpdating.Update(supportsUpdating);
        }

        /// <summary>
        /// Both handles are reset first, so a handle stays set only for the mode the new device is
        /// actually in.
        /// </summary>
        private void UpdateWaitHandles(IVolkanoDevice device)
        {
            inMainWaitHandle.Reset();
            inFallbackWaitHandle.Reset();

            if (device != null)
            {
                if (device.IsMain)
                {
                    IsInMain = true;
                    IsInFallback = false;
                    inMainWaitHandle.Set();
                }
                else if (device.IsFallback)
                {
                    IsInMain = false;
                    IsInFallback = true;
                    inFallbackWaitHandle.Set();
                }
            }
            else
            {
                IsInMain = false;
                IsInFallback = false;
            }
        }

        /// <summary>
        /// The information watcher and any running worker get the same proxy, so an update in
        /// progress follows the device when its proxy changes.
        /// </summary>
        private void UpdateProxies(IVolkanoDevice device)
        {
            ProxyUpdate = device?.ProxyUpdate;
            ProxyVolkano = device?.ProxyVolkano;
            
            updateWatcher.UpdateProxy(device?.ProxyUpdate);
            updateWorker?.UpdateProxy(device?.ProxyUpdate);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !Disposed)
            {
                updateWatcher?.Dispose();
                updateWorker?.Dispose();
                watchableSupportsUpdating.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
