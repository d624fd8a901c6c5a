/*
 * Tracks the current update proxy of one device and mirrors its executor, software and, for V2
 * proxies, job status into locked fields. UpdateProxy is the single entry point for changing the
 * proxy: it drops the old proxy's watchers, derives the proxy version, subscribes to the new
 * proxy's statuses and sets or resets the event that WaitForProxy blocks on. Each status callback
 * stores its value under lockObj and then raises EventChanged, so subscribers re-read the
 * properties. All shared fields are guarded by lockObj.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using ohOs.Topology.Updates;

namespace teldaBex.DeviceUpdates.Components
{
    internal class ProxyUpdateWatcher : IProxyUpdateWatcher
    {
        /// <summary>
        /// Guards every mutable field below, including the values written from the proxy watcher
        /// callbacks.
        /// </summary>
        private readonly object lockObj;

        private readonly IInternalUpdatableDevice device;
        /// <summary>
        /// Set while a proxy is present and reset while none is, so WaitForProxy blocks only while
        /// there is no proxy.
        /// </summary>
        private readonly ManualResetEventSlim waitForProxy;
        private readonly CancellationTokenSource cancellationTokenSource;

        private bool disposed;

        /// <summary>
        /// 0 with no proxy, 1 for a proxy without V2 support, 2 for a V2 proxy.
        /// </summary>
        private int proxyVersion;

        private IJobStatus jobStatus;
        private IProxyUpdate proxyUpdate;
        private IExecutorStatus executorStatus;
        private ISoftwareStatus softwareStatus;
        /// <summary>
        /// Subscriptions on the current proxy; they are disposed and nulled before another proxy is
        /// taken.
        /// </summary>
        private IDisposable jobStatusWatcher;
        private IDisposable executorStatusWatcher;
        private IDisposable softwareStatusWatcher;

        public ProxyUpdateWatcher(IInternalUpdatableDevice device)
        {
            this.device = device;
            proxyVersion = 0;
            
            lockObj = new object();
            waitForProxy = new ManualResetEventSlim(false);
            cancellationTokenSource = new CancellationTokenSource();

            // Starting from a null proxy leaves the version at 0, the statuses null and
            // waitForProxy reset.
            UpdateProxy(null);
        }

        public int ProxyVersion
        {
            get
            {
                lock (lockObj)
                {
                    return proxyVersion;
                }
            }
        }

        public event EventHandler<EventArgs> EventChanged;

        public IExecutorStatus ExecutorStatus
        {
            get
            {
                lock (lockObj)
                {
                    return executorStatus;
                }
            }
        }

        public ISoftwareStatus SoftwareStatus
        {
            get
            {
                lock (lockObj)
                {
                    return softwareStatus;
                }
            }
        }

        public IJobStatus JobStatus
        {
            get
            {
                lock (lockObj)
                {
                    return jobStatus;
                }
            }
        }

        /// <summary>
        /// Resolves with the proxy once one is present, or with null when the token is cancelled,
        /// instead of throwing. The blocking wait runs on a pool thread. If the event was seen set
        /// but the proxy was cleared again before the lock was taken, it waits again through the
        /// recursive call.
        /// </summary>
        public async Task<IProxyUpdate> WaitForProxy(CancellationToken token)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    waitForProxy.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }

                lock (lockObj)
                {
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                    
                    if (proxyUpdate != null)
                    {
                        return proxyUpdate;
                    }
                }

                return await WaitForProxy(token);
            });
        }

        /// <summary>
        /// Accepts null to mean the device has no proxy.
        /// </summary>
        public void UpdateProxy(IProxyUpdate proxyUpdate)
        {
            lock (lockObj)
            {
                // Old watchers go first so callbacks from the previous proxy stop writing into the
                // shared status fields.
                DisposeExistingProxyWatchers();
                
                this.proxyUpdate = proxyUpdate;

                if (this.proxyUpdate == null)
                {
                    proxyVersion = 0;
                }
                else
                {
                    // For example, a proxy with SupportsV2 true gives version 2, which
                    // UpdateProgressWatcher needs before it tracks a job by id.
                    proxyVersion = this.proxyUpdate.SupportsV2 ? 2 : 1;
                } 
                    

                if (this.proxyUpdate != null)
                {
                    executorStatusWatcher = this.proxyUpdate.ExecutorStatus.CreateWatcher(exState =>
                    { 
                        lock (lockObj)
                        {
                            executorStatus = exState;
                        }
                        EventChanged?.Invoke(this, EventArgs.Empty);
                    });

                    softwareStatusWatcher = this.proxyUpdate.SoftwareStatus.CreateWatcher(ssState =>
                    {
                        lock (lockObj)
                        {
                            softwareStatus = ssState;
                        }
                        EventChanged?.Invoke(this, EventArgs.Empty);
                    });
                    
                    // Only V2 proxies are asked for job status; for V1 the job status field is not
                    // written here.
                    if (this.proxyUpdate.SupportsV2)
                    {
                        jobStatusWatcher = this.proxyUpdate.JobStatus.CreateWatcher(jState =>
                        {
                            lock (lockObj)
                            {
                                jobStatus = jState;
                            }
                            EventChanged?.Invoke(this, EventArgs.Empty);
                        });
                    }
                }
                else
                {
                    jobStatus = null;
                    executorStatus = null;
                    softwareStatus = null;
                }

                // The event is set after the watchers are in place, so a released WaitForProxy
                // caller finds a proxy with live subscriptions.
                if (this.proxyUpdate != null)
                {
                    waitForProxy.Set();
                }
                else
                {
                    waitForProxy.Reset();
                }
            }
            
            // Raised after the lock is released, so subscriber code does not run while lockObj is
            // held.
            EventChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DisposeExistingProxyWatchers()
        {
            executorStatusWatcher?.Dispose();
            executorStatusWatcher = null;
            
            softwareStatusWatcher?.Dispose();
            softwareStatusWatcher = null;
            
            jobStatusWatcher?.Dispose();
            jobStatusWatcher = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The cancellation source is cancelled
        /// and disposed only on the explicit path, while the proxy watchers and the wait event are
        /// released on both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (lockObj)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource.Dispose();
                    }

                    DisposeExistingProxyWatchers();
                    waitForProxy.Dispose();
                    disposed = true;
                }
            }
        }
    }
}
