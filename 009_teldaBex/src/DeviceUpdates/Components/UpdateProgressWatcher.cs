/*
 * Turns the status stream of an IProxyUpdateWatcher into one final EUpdateStatus for a single
 * update run. Every EventChanged from the proxy watcher marks the watchdog alive and re-evaluates
 * the job, executor and software status. If the watchdog elapses first, the result is Timeout. A
 * once-only guard makes sure the caller's callback fires at most once, whichever source reports
 * first.
 */
using System;
using System.Linq;
using ohLog;
using CyreTro.Os.App;
using ohOs.Topology.Updates;

namespace teldaBex.DeviceUpdates.Components
{
    internal class UpdateProgressWatcher : IDisposable
    {
        private readonly ILog log;

        private readonly object lockObj;

        private readonly IWatchdog watchdog;

        /// <summary>
        /// When true, a software status of eUpdatedToLatest also counts as success, whatever path
        /// decided it.
        /// </summary>
        private readonly bool succeedIfOnLatest;

        private readonly Action<EUpdateStatus> callback;

        private readonly IProxyUpdateWatcher proxyUpdateWatcher;

        /// <summary>
        /// -1 selects the V1 path, which is judged by executor status. Any other value is the id of
        /// the V2 job to follow.
        /// </summary>
        private int jobId;

        /// <summary>
        /// Flipped to true by the first Callback; later results are dropped.
        /// </summary>
        private bool calledBack;

        public UpdateProgressWatcher(
            IWatchdog watchdog,
            bool succeedIfOnLatest,
            IProxyUpdateWatcher proxyUpdateWatcher,
            Action<EUpdateStatus> callback,
            int jobId, ILog log)
        {
            this.log = log;
            this.jobId = jobId;

            this.watchdog = watchdog;
            this.callback = callback;
            this.succeedIfOnLatest = succeedIfOnLatest;
            this.proxyUpdateWatcher = proxyUpdateWatcher;

            lockObj = new object();

            var version = this.jobId == -1 ? "v1" : "v2";
            this.log.With("UpdateProgressWatcher", "ctr").Write($"Job Id: {this.jobId} (Version: {version}");

            // Subscribing before the first CheckStatus means no status change is missed between
            // the check and the subscription.
            this.watchdog.Elapsed += WatchdogElapsed;
            this.proxyUpdateWatcher.EventChanged += StatusChanged;

            // Checks straight away, so a state that has already finished is reported without
            // waiting for another event.
            CheckStatus();
        }

        /// <summary>
        /// The flag is tested and set under the lock, but the callback runs outside it. If the
        /// watchdog and a status event race, exactly one of them invokes callback.
        /// </summary>
        private void Callback(EUpdateStatus status)
        {
            var alreadyCalledBack = false;
            lock (lockObj)
            {
                alreadyCalledBack = calledBack;
                if (!calledBack)
                {
                    calledBack = true;
                }
            }

            if (!alreadyCalledBack)
            {
                callback(status);
            }
        }

        private void WatchdogElapsed(object sender, EventArgs e)
        {
            Callback(EUpdateStatus.Timeout);
        }

        public void StatusChanged(object sender, EventArgs args)
        {
            // Each status change postpones the timeout before the new state is evaluated.
            watchdog.NotifyAlive();
            CheckStatus();
        }

        private void CheckStatus()
        {
            var currentJobStatus = proxyUpdateWatcher.JobStatus;
            var currentExecutorStatus = proxyUpdateWatcher.ExecutorStatus;
            var currentSoftwareStatus = proxyUpdateWatcher.SoftwareStatus;
            var proxyVersion = proxyUpdateWatcher.ProxyVersion;

            // The V2 path needs both a job id and a V2 proxy. For example, with jobId 7 and proxy
            // version 1 the code falls through to the executor checks, which covers a V1 updater
            // still running.
            if (jobId != -1 && proxyVersion > 1)
            {
                // v2 - trying to do a single update
                var job = currentJobStatus?.Jobs.SingleOrDefault(j => j.Id == jobId);

                if (job != null)
                {
                    if (job.Status == EJobStatus.Stopped)
                    {
                        log.With("UpdateWorker", nameof(CheckStatus))
                            .Write(
                                $"Updater V2 has finished: [Id: {job.Id}] [Outcome: {job.Outcome}] [CloseMsg: {job.CloseMessage}]");
                        
                        // Only a Stopped job is decided. An Unknown outcome is treated as success,
                        // and every other outcome as failure.
                        switch (job.Outcome)
                        {
                            case EJobOutcome.Success:
                            case EJobOutcome.Unknown:
                                Callback(EUpdateStatus.Success);
                                break;

                            default:
                                Callback(EUpdateStatus.Failure);
                                break;
                        }
                    }
                }
            }
            else
            {
                // v1, or may get here if trying to update v1 to v2
                if (currentExecutorStatus != null && currentExecutorStatus.Status == EExecutorStatus.eError)
                {
                    log.With("UpdateProgressWatcher", nameof(CheckStatus)).Write("Updater V1 has finished with status error.");
                    Callback(EUpdateStatus.Failure);
                }

                // If both checks matched, the earlier Failure would win, because Callback only
                // fires once.
                if (currentExecutorStatus != null && currentExecutorStatus.Status == EExecutorStatus.eDone)
                {
                    log.With("UpdateProgressWatcher", nameof(CheckStatus)).Write("Updater V1 has finished with status success!");
                    Callback(EUpdateStatus.Success);
                }
            }
            
            // This runs after either path, so an already-latest device can finish the run even
            // while no job or executor result has arrived.
            if (succeedIfOnLatest && currentSoftwareStatus != null &&
                currentSoftwareStatus.Status == ESoftwareStatus.eUpdatedToLatest)
            {
                Callback(EUpdateStatus.Success);
            }
        }

        /// <summary>
        /// Unsubscribing on dispose stops later events and watchdog ticks from reaching this
        /// instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                watchdog.Elapsed -= WatchdogElapsed;
                proxyUpdateWatcher.EventChanged -= StatusChanged;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
