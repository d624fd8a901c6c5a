/*
 * Publishes the app's self-update state on a single watchable thread. Update details arrive either
 * from the update service's availability event or from CheckForUpdates, which runs the check on a
 * worker task. Both paths are scheduled back onto the watchable thread and stored through
 * AvailableUpdateDetails, whose setter drives the UpdateAvailable watchable. A beta-updates
 * setting, reset to off at construction, and the build's release quality decide the quality
 * requested from the service, while a feed-overrides watchable redirects its endpoint. Only one
 * update can be applied at a time, and only on Android or iOS; an inner Updater owns each
 * download-then-apply attempt until it reports back or the model is disposed.
 */
using System;
using CyreTro.Os.App;
using Kazoo.Core;
using System.Threading;
using ohLog;
using ohAutoUpdate;
using ohAutoUpdate.Interfaces;
using System.Threading.Tasks;
using CyreTro.Xen;

namespace Kazoo.Core
{
    public class ModelAutoUpdate : IModelAutoUpdate, IDisposable
    {
        /// <summary>
        /// Wraps the persisted BetaUpdates flag as a watchable setting. The initial value is read
        /// from settings once, at construction; every member other than Set forwards to the inner
        /// Watchable.
        /// </summary>
        class WatchableBetaSetting : IWatchableSetting<bool>
        {
            private Watchable<bool> iWatchable;
            private IAppSettings iSettings;

            public WatchableBetaSetting(IWatchableThread aWatchableThread, IAppSettings aSettings)
            {
                iSettings = aSettings;
                iWatchable = new Watchable<bool>(aWatchableThread, "WatchableBetaSetting", iSettings.BetaUpdates);
            }

            public bool Set(bool aValue)
            {
                iSettings.BetaUpdates = aValue;
                // The flag is stored before the watchable is updated, so the stored value already
                // matches when watchers are notified.
                return iWatchable.Update(aValue);
            }

            public void AddWatcher(IWatcher<bool> aWatcher)
            {
                iWatchable.AddWatcher(aWatcher);
            }

            public string Id => iWatchable.Id;

            public void RemoveWatcher(IWatcher<bool> aWatcher)
            {
                iWatchable.RemoveWatcher(aWatcher);
            }

            public bool Value => iWatchable.Value;

            public void Assert()
            {
                iWatchable.Assert();
            }

            public void Execute(Action aAction)
            {
                iWatchable.Execute(aAction);
            }

            public void Schedule(Action aAction)
            {
                iWatchable.Schedule(aAction);
            }

            public void Dispose()
            {
                iWatchable.Dispose();
            }
        }
        /// <summary>
        /// Runs one download-and-apply attempt. The constructor subscribes to progress and failure
        /// events and starts the download at once. Results reach the owner through iCallback on the
        /// watchable thread, and after Dispose every pending callback is dropped.
        /// </summary>
        class Updater : IDisposable
        {
            readonly IWatchableThread iWatchableThread;
            readonly IAutoUpdate iAutoUpdate;
            readonly CancellationTokenSource iCancellationTokenSource;
            readonly Action<uint> iProgress;
            readonly Action<bool> iCallback;
            readonly AutoUpdateInfo iUpdateInfo;

            public Updater(IWatchableThread aWatchableThread, IAutoUpdate aAutoUpdate, AutoUpdateInfo aUpdateInfo, Action<uint> aProgress, Action<bool> aCallback)
            {
                iAutoUpdate = aAutoUpdate;
                iWatchableThread = aWatchableThread;
                iProgress = aProgress;
                iCallback = aCallback;
                iUpdateInfo = aUpdateInfo;

                // This source is both the token handed to ApplyUpdate and the flag that every
                // scheduled callback checks, so callbacks queued before Dispose become no-ops.
                iCancellationTokenSource = new CancellationTokenSource();

                iAutoUpdate.EventUpdateProgress += UpdateProgress;
                iAutoUpdate.EventUpdateFailed += UpdateFailed;

                // The apply runs only if the download completed. A failed or cancelled download
                // reports false, and the callback runs at most once because it disposes this updater.
                iAutoUpdate.DownloadUpdate(iUpdateInfo).ContinueWith(t =>
                {
                    // Checking cancellation here as well means a disposal during the download
                    // skips ApplyUpdate entirely.
                    if (t.IsFaulted || t.IsCanceled || iCancellationTokenSource.IsCancellationRequested)
                    {
                        iWatchableThread.Schedule(() =>
                        {
                            if (!iCancellationTokenSource.IsCancellationRequested)
                            {
                                iCallback(false);
                            }
                        });
                        return;
                    }

                    // ApplyUpdate runs synchronously on the continuation's thread, not the
                    // watchable thread; only its boolean result is handed over through Schedule.
                    var result = iAutoUpdate.ApplyUpdate(iUpdateInfo, iCancellationTokenSource.Token);

                    iWatchableThread.Schedule(() =>
                    {
                        if (!iCancellationTokenSource.IsCancellationRequested)
                        {
                            iCallback(result);
                        }
                    });
                });
            }

            /// <summary>
            /// iProgress is optional and is invoked directly on whatever thread raised the event,
            /// with the service's current UpdateProgress value and no marshalling.
            /// </summary>
            void UpdateProgress(object sender, EventArgs e)
            {
                if (iProgress != null)
                {
                    iProgress(iAutoUpdate.UpdateProgress);
                }
            }

            /// <summary>
            /// A failure reported by the service through its event is marshalled to the watchable
            /// thread and reported as false, unless this updater was cancelled first.
            /// </summary>
            void UpdateFailed(object sender, EventArgs e)
            {
                iWatchableThread.Schedule(() =>
                {
                    if (!iCancellationTokenSource.IsCancellationRequested)
                    {
                        iCallback(false);
                    }
                });
            }

            /// <summary>
            /// Handlers are removed before cancelling so no further events arrive. Cancelling then
            /// turns any already scheduled callback into a no-op and signals the token given to
            /// ApplyUpdate.
            /// </summary>
            public void Dispose()
            {
                iAutoUpdate.EventUpdateProgress -= UpdateProgress;
                iAutoUpdate.EventUpdateFailed -= UpdateFailed;

                iCancellationTokenSource.Cancel();
                iCancellationTokenSource.Dispose();
            }
        }

        WatchableBetaSetting iBetaSetting;
        IDisposable iBetaWatcher;
        Watchable<bool> iUpdateAvailable;
        AutoUpdateInfo iAvailableUpdateDetails;
        IWatchableThread iWatchableThread;
        IAutoUpdate iAutoUpdate;
        EReleaseQuality iCurrentReleaseQuality;
        EReleaseQuality iInitialReleaseQuality;
        EPlatform iPlatform;
        Updater iUpdater;
        bool iDisposed;
        internal static string kAutoUpdateFeed = "https://updates.example/applications/kazoo/updates.json";
        private IDisposable feedOverridesWatcher;

        public ModelAutoUpdate(
            IWatchableThread aWatchableThread,
            IAppSettings aSettings,
            IWatchable<Models.IFeedOverrides> feedOverrides,
            IAutoUpdate aAutoUpdate,
            EReleaseQuality aCurrentReleaseQuality,
            EPlatform aPlatform
        )
        {
            iWatchableThread = aWatchableThread;
            iInitialReleaseQuality = aCurrentReleaseQuality;
            iCurrentReleaseQuality = aCurrentReleaseQuality;
            iPlatform = aPlatform;

            iUpdateAvailable = new Watchable<bool>(aWatchableThread, $"{nameof(ModelAutoUpdate)}.{nameof(UpdateAvailable)}", false);

            // The stored beta flag is reset to false on every construction, before
            // WatchableBetaSetting reads it, so beta always starts off whatever was persisted.
            aSettings.BetaUpdates = false;

            iBetaSetting = new WatchableBetaSetting(aWatchableThread, aSettings);

            iAutoUpdate = aAutoUpdate;

            // Each feed-overrides value points the update service at its AutoUpdateEndpoint.
            feedOverridesWatcher = feedOverrides.CreateWatcher(overrides =>
            {
                iAutoUpdate.SetUri(overrides.AutoUpdateEndpoint);
            });

            // The service raises this on its own thread; the info is applied on the watchable
            // thread, and a null Info sets UpdateAvailable to false.
            iAutoUpdate.EventUpdateAvailabilityChanged += (s, e) =>
            {
                iWatchableThread.Schedule(() =>
                {
                    AvailableUpdateDetails = e.Info;
                });
            };

            // Recomputes the requested quality whenever the beta flag changes.
            iBetaWatcher = iBetaSetting.CreateWatcher(beta =>
            {
                iAutoUpdate.DesiredQuality = GetDesiredQuality();
            });
        }

        /// <summary>
        /// Reports the quality passed in at construction; nothing in this class changes it
        /// afterwards.
        /// </summary>
        public EReleaseQuality CurrentApplicationQuality
        {
            get
            {
                return iInitialReleaseQuality;
            }
        }

        /// <summary>
        /// Beta is requested when the beta flag is on or the build is eDevelop. For example, an
        /// eDevelop build with beta off gets eBeta, a release build with beta off gets eRelease,
        /// and any build with beta on gets eBeta.
        /// </summary>
        EReleaseQuality GetDesiredQuality()
        {
            if (iBetaSetting.Value || iCurrentReleaseQuality == EReleaseQuality.eDevelop)
            {
                return EReleaseQuality.eBeta;
            }

            return EReleaseQuality.eRelease;
        }

        public IWatchableSetting<bool> BetaUpdates
        {
            get
            {
                return iBetaSetting;
            }
        }

        /// <summary>
        /// The callback receives the update info, or null when the check throws. The details are
        /// stored before the callback runs, so UpdateAvailable is already current inside it; on
        /// failure they are left unchanged. Either way nothing runs if the model was disposed
        /// before the scheduled action executes.
        /// </summary>
        public void CheckForUpdates(Action<AutoUpdateInfo> aCallback)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var info = iAutoUpdate.CheckForUpdate();
                    iWatchableThread.Schedule(() =>
                    {
                        if (!iDisposed)
                        {
                            AvailableUpdateDetails = info;
                            aCallback(info);
                        }
                    });
                }
                catch
                {
                    iWatchableThread.Schedule(() =>
                    {
                        if (!iDisposed)
                        {
                            aCallback(null);
                        }
                    });
                }
            });
        }

        public IWatchable<bool> UpdateAvailable
        {
            get
            {
                return iUpdateAvailable;
            }
        }

        /// <summary>
        /// Both accessors assert the watchable thread. The setter keeps UpdateAvailable equal to
        /// value != null.
        /// </summary>
        public AutoUpdateInfo AvailableUpdateDetails
        {
            get
            {
                iWatchableThread.Assert();
                return iAvailableUpdateDetails;
            }
            private set
            {
                iWatchableThread.Assert();
                iAvailableUpdateDetails = value;
                iUpdateAvailable.Update(value != null);
            }
        }

        /// <summary>
        /// True only with non-null info, on a supported platform, and with no Updater already
        /// running.
        /// </summary>
        public bool CanApplyUpdate(AutoUpdateInfo aUpdateInfo)
        {
            iWatchableThread.Assert();

            return aUpdateInfo != null && IsSupportedPlatform() && iUpdater == null;
        }

        /// <summary>
        /// Callers must check CanApplyUpdate first. The wrapper disposes and clears iUpdater before
        /// forwarding the result, so CanApplyUpdate is true again inside aCallback and a retry can
        /// start from there.
        /// </summary>
        public void ApplyUpdate(AutoUpdateInfo aUpdateInfo, Action<uint> aProgress, Action<bool> aCallback)
        {
            iWatchableThread.Assert();
            Do.Assert(CanApplyUpdate(aUpdateInfo));

            iUpdater = new Updater(iWatchableThread, iAutoUpdate, aUpdateInfo, aProgress, (result) =>
            {
                iUpdater.Dispose();
                iUpdater = null;
                aCallback(result);
            });
        }

        /// <summary>
        /// Applying updates is supported only on Android and iOS.
        /// </summary>
        bool IsSupportedPlatform()
        {
            return iPlatform == EPlatform.Android || iPlatform == EPlatform.Ios;
        }

        /// <summary>
        /// Sets iDisposed first so that CheckForUpdates callbacks queued afterwards are skipped.
        /// Disposing a running Updater suppresses its callback, so ApplyUpdate's aCallback is not
        /// invoked once disposal is complete.
        /// </summary>
        public void Dispose()
        {
            Do.Assert(!iDisposed);

            iDisposed = true;

            feedOverridesWatcher.Dispose();
            iUpdateAvailable.Dispose();
            iBetaWatcher.Dispose();
            iBetaSetting.Dispose();

            if (iUpdater != null)
            {
                iUpdater.Dispose();
                iUpdater = null;
            }
        }
    }
}
