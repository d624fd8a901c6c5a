/*
 * Runs one update or recovery against a device and reports the outcome as an update status. Start
 * creates a watchdog and a ProxyWatcher, waits for an update proxy and invokes the apply or
 * recover action. It then blocks until an UpdateProgressWatcher reports a result or the worker is
 * disposed. A proxy error asking for the other boot mode makes the device reboot once before the
 * action is retried, and other errors map to Failure or TemporarilyUnavailable. Dispose cancels
 * the shared token, so a running Start ends by throwing OperationCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using ohOs.Topology.Updates;
using CyreTro.Net.ControlPoint;
using CyreTro.Os.App;

namespace teldaBex.DeviceUpdates.Components
{
    internal class UpdateWorker : IDisposable
    {
        /// <summary>
        /// Job id used when none is known: for v1 actions and on every non-success path.
        /// </summary>
        internal const int kNoJobId = -1;
        /// <summary>
        /// Proxy error codes recognised by InvokeProxyActionWithReboot; any other code becomes a
        /// plain Failure.
        /// </summary>
        internal const uint kProxyErrorCodeRequiresBootIntoAlternate = 803;
        internal const uint kProxyErrorCodeTemporarilyUnavailable = 804;

        /// <summary>
        /// Timeout passed to BootIntoOtherMode; the field is static and shared by every worker.
        /// </summary>
        public static TimeSpan kDefaultWatchdogTimeout = TimeSpan.FromMinutes(3);

        private readonly ILog log;
        /// <summary>
        /// Serialises Dispose only; the update path takes no lock.
        /// </summary>
        private readonly object lockObj;
        private readonly Func<IWatchdog> watchdogFactory;
        private readonly IInternalUpdatableDevice device;
        private readonly ProxyUpdateWatcher proxyUpdateWatcher;
        private readonly CancellationTokenSource cancellationTokenSource;
        
        private bool disposed;

        public UpdateWorker(IInternalUpdatableDevice device, Func<IWatchdog> watchdogFactory, ILog log)
        {
            this.log = log;
            this.device = device;
            this.watchdogFactory = watchdogFactory;
            
            lockObj = new object();
            proxyUpdateWatcher = new ProxyUpdateWatcher(device);
            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Update counts being on the latest version as success and Recover does not; otherwise the
        /// two differ only in the action invoked.
        /// </summary>
        public Task<EUpdateStatus> Update()
        {
            return Start(false, true);
        }

        public Task<EUpdateStatus> Recover()
        {
            return Start(true, false);
        }

        public void UpdateProxy(IProxyUpdate proxyUpdate)
        {
            proxyUpdateWatcher.UpdateProxy(proxyUpdate);
        }

        private async Task<EUpdateStatus> Start(bool recover, bool succeedIfOnLatest)
        {
            // Stays Timeout unless the progress callback assigns another result.
            EUpdateStatus result = EUpdateStatus.Timeout;
            using (var waitHandleResult = new ManualResetEventSlim(false))
            using (var watchdog = watchdogFactory.Invoke())
            {
                UpdateProgressWatcher progressWatcher = null;

                var proxyWatcher = new ProxyWatcher(watchdog, proxyUpdateWatcher, cancellationTokenSource.Token);

                // The same watchdog is handed to ProxyWatcher, which cancels its proxy wait when
                // the watchdog elapses, and later to the progress watcher.
                watchdog.Start();
                
                try
                {
                    var proxyActionResult = await InvokeProxyActionWithReboot(recover, proxyWatcher, true);
                    // Any non-success status from the action ends the run with that status, and no
                    // progress watcher is created.
                    if (proxyActionResult.Item1 != EUpdateStatus.Success)
                    {
                        return proxyActionResult.Item1;
                    }

                    var jobId = proxyActionResult.Item2;
                    // The callback stores the status and releases the wait. The job id is one
                    // returned by a v2 action, or kNoJobId.
                    progressWatcher = new UpdateProgressWatcher(watchdog, succeedIfOnLatest, proxyUpdateWatcher, (r) =>
                    {
                        result = r;
                        log.With(nameof(UpdateWorker), "ProgressWatcherCallback").Write($"UpdateWorker: Update progress result: {r}");
                        waitHandleResult.Set();
                    }, 
                        jobId, log);

                    try
                    {
                        // Blocks the calling thread, not just this async method, until the
                        // callback fires or Dispose cancels the token; the cancellation exception
                        // is swallowed here.
                        waitHandleResult.Wait(cancellationTokenSource.Token);
                    }catch(OperationCanceledException){}

                    // Cancellation is rethrown so callers see a cancelled task instead of a
                    // status.
                    if (cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        log.With(nameof(UpdateWorker), "Working").Write("Cancelled on dispose.");
                        cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    }
                    return result;
                }
                finally
                {
                    // Runs on every exit path, including early returns and cancellation.
                    progressWatcher?.Dispose();

                    proxyWatcher.Dispose();

                    waitHandleResult.Dispose();

                    watchdog.Stop();
                }
            }
        }
        
        /// <summary>
        /// allowReboot limits boot-and-retry to one attempt. The first RequiresBootIntoAlternate
        /// error boots the device, waits DelayAfterReboot and retries with allowReboot false. If
        /// the retry asks for the other mode again, it falls through to the generic Failure path.
        /// </summary>
        private async Task<Tuple<EUpdateStatus, int>> InvokeProxyActionWithReboot(bool recover, ProxyWatcher proxyWatcher, bool allowReboot)
        {
            try
            {
                var proxyActionResult = await DoInvokeProxyAction(recover, proxyWatcher);
                if (!proxyActionResult.Item1)
                {
                    log.With(nameof(UpdateWorker), nameof(InvokeProxyActionWithReboot)).Write("Failed to obtain proxy");
                    // A null proxy, such as after the watchdog elapsed, is reported as Timeout.
                    return new Tuple<EUpdateStatus, int>(EUpdateStatus.Timeout, kNoJobId);
                }
                
                return new Tuple<EUpdateStatus, int>(EUpdateStatus.Success, proxyActionResult.Item2);
            }
            catch (ProxyError pe)
            {
                if (allowReboot && pe.Code == kProxyErrorCodeRequiresBootIntoAlternate)
                {
                    // The target is the mode opposite the current one, and it is used only in the
                    // log text.
                    var bootMode = device.IsInMain ? "Fallback" : "Main";
                    
                    log.With(nameof(UpdateWorker), nameof(InvokeProxyActionWithReboot)).Write("Attempting to boot into " + bootMode + " ...");

                    var result = await device.BootIntoOtherMode(kDefaultWatchdogTimeout);

                    if (result)
                    {
                        await DelayAfterReboot();
                        
                        return await InvokeProxyActionWithReboot(recover, proxyWatcher, false);
                    }
                    
                    log.With(nameof(UpdateWorker), nameof(InvokeProxyActionWithReboot)).Write("Failed to boot device into " + bootMode + "!");
                    return new Tuple<EUpdateStatus, int>(EUpdateStatus.Failure, kNoJobId);
                }

                // Checked on retries too, so a retried call can still return
                // TemporarilyUnavailable.
                if (pe.Code == kProxyErrorCodeTemporarilyUnavailable)
                {
                    log.With(nameof(UpdateWorker), nameof(InvokeProxyActionWithReboot)).Write("Action temporarily unavailable");
                    return new Tuple<EUpdateStatus, int>(EUpdateStatus.TemporarilyUnavailable, kNoJobId);
                    
                }
                
                log.With(nameof(UpdateWorker), nameof(InvokeProxyActionWithReboot))
                   .Write("Proxy error caught invoking update task", pe);
                return new Tuple<EUpdateStatus, int>(EUpdateStatus.Failure, kNoJobId);
            }
            catch (Exception ex)
            {
                log.With(nameof(UpdateWorker), nameof(InvokeProxyActionWithReboot))
                   .Write("Exception caught invoking update task.", ex);
                return new Tuple<EUpdateStatus, int>(EUpdateStatus.Failure, kNoJobId);
            }
        }

        /// <summary>
        /// Bridges the proxy wait and the action onto one TaskCompletionSource. A null proxy gives
        /// (false, kNoJobId), a v2 proxy yields the job id it returns, and a v1 proxy succeeds with
        /// kNoJobId. Action faults are set as their base exception, so the caller can catch
        /// ProxyError directly.
        /// </summary>
        private Task<Tuple<bool, int>> DoInvokeProxyAction(bool recover, ProxyWatcher proxyWatcher)
        {
            var tcs = new TaskCompletionSource<Tuple<bool, int>>();
            
            proxyWatcher.WaitForProxy().ContinueWith(t =>
            {
                if (t.Result == null)
                {
                    tcs.SetResult(new Tuple<bool, int>(false, kNoJobId));
                    return;
                }
                
                if (t.Result.SupportsV2)
                {
                    Task<uint> updateTask = null;
                    
                    if (recover)
                    {
                        updateTask = t.Result.Recover2();
                    }
                    else
                    {
                        updateTask = t.Result.Apply2();
                    }
                
                    updateTask.ContinueWith(wt =>
                    {
                        if (wt.IsFaulted)
                        {
                            tcs.SetException(wt.Exception.GetBaseException());
                        }
                    
                        // The v2 action's uint job id is cast to int for the tuple.
                        tcs.SetResult(new Tuple<bool, int>(true, (int)wt.Result));
                    });    
                }
                else
                {
                    Task updateTask = null;
                    
                    if (recover)
                    {
                        updateTask = t.Result.Recover();
                    }
                    else
                    {
                        updateTask = t.Result.Apply();
                    }
                
                    updateTask.ContinueWith(wt =>
                    {
                        if (wt.IsFaulted)
                        {
                            tcs.SetException(wt.Exception.GetBaseException());
                        }
                    
                        tcs.SetResult(new Tuple<bool, int>(true, kNoJobId));
                    });
                }
            });
            
            return tcs.Task;
        }

        /// <summary>
        /// Fixed five-second pause before retrying after a reboot; virtual so it can be overridden.
        /// </summary>
        protected virtual async Task DelayAfterReboot()
        {
            await Task.Delay(5000);
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancelling wakes any Start blocked on the wait, and the lock plus flag make repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (lockObj)
            {
                if (disposing && !disposed)
                {
                    cancellationTokenSource.Cancel();
                    
                    cancellationTokenSource.Dispose();
                    
                    proxyUpdateWatcher.Dispose();

                    disposed = true;
                }
            }
        }
        
        /// <summary>
        /// Links the worker's token with its own source, which the watchdog cancels, so waiting for
        /// a proxy stops on either dispose or timeout.
        /// </summary>
        private class ProxyWatcher : IDisposable
        {
            private readonly CancellationTokenSource cancellationTokenSource;
            private readonly IProxyUpdateWatcher proxyUpdateWatcher;
            private readonly IWatchdog watchdog;
            private readonly CancellationToken awaitToken;
            
            
            public ProxyWatcher(IWatchdog watchdog, IProxyUpdateWatcher proxyUpdateWatcher, CancellationToken cancellationToken)
            {
                this.watchdog = watchdog;
                this.proxyUpdateWatcher = proxyUpdateWatcher;
                cancellationTokenSource = new CancellationTokenSource();

                this.watchdog.Elapsed += ProxyTimedOut;

                awaitToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellationTokenSource.Token).Token;
            }

            private void ProxyTimedOut(object sender, EventArgs args)
            {
                cancellationTokenSource.Cancel();
            }
            
            public async Task<IProxyUpdate> WaitForProxy()
            {
                return await proxyUpdateWatcher.WaitForProxy(awaitToken);
            }
            
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();

                    // Unhooks from the watchdog, which Start disposes only after this object.
                    watchdog.Elapsed -= ProxyTimedOut;
                }
            }
            
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
