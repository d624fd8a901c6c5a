/*
 * Turns the software status of the current update proxy into two watchables: a coarse update check
 * status, and the version and release date of the first available update. UpdateProxy swaps the
 * single software status subscription. Each status callback recomputes both values and publishes
 * them together, unless the watcher has been disposed.
 */
using System;
using System.Linq;
using teldaBex.DeviceUpdates.Model;
using ohLog;
using CyreTro.Os.App;
using ohOs.Topology.Updates;

namespace teldaBex.DeviceUpdates
{
    internal class UpdateInformationWatcher : IUpdateInformationWatcher
    {
        private readonly ILog log;
        private readonly IWatchableThread thread;
        /// <summary>
        /// Gates watchable updates, so a status callback that arrives after Dispose doesn't update
        /// disposed watchables.
        /// </summary>
        private readonly DisposeHandler disposeHandler;

        private readonly Watchable<EUpdateCheckStatus> watchableUpdateCheckStatus;
        private readonly Watchable<IUpdateInformation> watchableUpdateInformation;
        
        private bool disposed;

        private IProxyUpdate proxyUpdate;
        private IDisposable updateStatusWatcher;

        public UpdateInformationWatcher(IWatchableThread thread, ILog log)
        {
            this.log = log;
            this.thread = thread;
            disposeHandler = new DisposeHandler();

            watchableUpdateCheckStatus = new Watchable<EUpdateCheckStatus>(
                thread,
                "UpdateStatus",
                EUpdateCheckStatus.Unknown);

            watchableUpdateInformation = new Watchable<IUpdateInformation>(
                thread,
                "UpdateInformation",
                Model.UpdateInformation.PlaceholderInformation);
        }

        public IWatchable<EUpdateCheckStatus> UpdateCheckStatus => watchableUpdateCheckStatus;

        public IWatchable<IUpdateInformation> UpdateInformation => watchableUpdateInformation;

        /// <summary>
        /// Passing the current proxy again keeps the existing subscription. Passing null drops the
        /// subscription and leaves the last published values in place.
        /// </summary>
        public void UpdateProxy(IProxyUpdate proxyUpdate)
        {
            if (proxyUpdate == this.proxyUpdate)
            {
                return;
            }

            updateStatusWatcher?.Dispose();
            updateStatusWatcher = null;
            this.proxyUpdate = proxyUpdate;

            if (this.proxyUpdate != null)
            {
                SubscribeToService(proxyUpdate);
            }
        }

        private void SubscribeToService(IProxyUpdate proxyUpdate)
        {
            Do.Assert(proxyUpdate != null, "Attempting to subscribe to a null proxy...");
            
            updateStatusWatcher = proxyUpdate.SoftwareStatus.CreateWatcher(CalculateNewUpdateStatus);
        }

        /// <summary>
        /// Status and information are always published as a pair. Any state other than
        /// UpdateAvailable, or UpdateAvailable with an empty update list, publishes the placeholder
        /// information.
        /// </summary>
        private void CalculateNewUpdateStatus(ISoftwareStatus newStatus)
        {
            var newUpdateStatus = GetUpdateStatus(newStatus.Status);
            
            IUpdateInformation newUpdateInformation = Model.UpdateInformation.PlaceholderInformation;

            if (newUpdateStatus == EUpdateCheckStatus.UpdateAvailable)
            {
                if (newStatus.UpdateInfo.Updates.Any())
                {
                    
                    // Only the first listed update is exposed.
                    var updateInfo = newStatus.UpdateInfo.Updates.First();
                    var newFirmwareVersion = updateInfo.Version;

                    var releaseDate = DateTime.Now;
                    // TryParse overwrites releaseDate in every case; text that can't be parsed
                    // gives DateTime.MinValue.
                    DateTime.TryParse(updateInfo.Date, out releaseDate);

                    newUpdateInformation = new Model.UpdateInformation(newFirmwareVersion, releaseDate);
                }
                else
                {
                    log
                        .With("UpdateInformationWatcher", nameof(CalculateNewUpdateStatus))
                        .Write("Device reported update was available, but no update information was found on the object");
                }
            }

            disposeHandler.WhenNotDisposed(() =>
            {
                watchableUpdateCheckStatus.Update(newUpdateStatus);
                watchableUpdateInformation.Update(newUpdateInformation);
            });
        }

        /// <summary>
        /// Values not listed here map to Unknown, as eUnknown does.
        /// </summary>
        private EUpdateCheckStatus GetUpdateStatus(ESoftwareStatus softwareStatus)
        {
            switch (softwareStatus)
            {
                case ESoftwareStatus.eUnknown:
                    return EUpdateCheckStatus.Unknown;

                case ESoftwareStatus.eChecking:
                    return EUpdateCheckStatus.Checking;

                case ESoftwareStatus.eError:
                    return EUpdateCheckStatus.CheckingFailed;

                case ESoftwareStatus.eUpdateAvailable:
                    return EUpdateCheckStatus.UpdateAvailable;
                
                case ESoftwareStatus.eUpdatedToLatest:
                    return EUpdateCheckStatus.NoUpdates;

                default:
                    return EUpdateCheckStatus.Unknown;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposeHandler is disposed first, so a callback racing with this method no longer
        /// updates the watchables that are disposed below.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                
                disposeHandler.Dispose();
                
                updateStatusWatcher?.Dispose();
                watchableUpdateCheckStatus.Dispose();
                watchableUpdateInformation.Dispose();
            }
        }
    }
}
