/*
 * Keeps the pins for the currently selected room available as watchable state and snapshots, and
 * passes invoke, delete, swap and set requests on to that room. Each change of the current room
 * tears down the previous StandardRoomWatcherPins and its watchers. It builds a new one when the
 * room is non-null and the Pins toggle is on. While that room reports enabled, its full and sparse
 * preset snapshots are republished through Snapshot and SnapshotSparse. Count, account, cloud and
 * UDN watchers rebuild the PinsState. State rebuilding asserts the watchable thread, so room and
 * enabled notifications are expected to arrive on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;

using MvvmCross.Platform;

using ohLog;

using CyreTro.Os.App;

using Kazoo.Core.Adapters;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.Pins
{
    /// <summary>
    /// Owns every watcher and subscription it creates and releases them all in Dispose.
    /// </summary>
    class PinsManager : IPinsManager, IDisposable
    {
        private readonly ILog log;
        private readonly ITagManager tagManager;
        /// <summary>
        /// Passed to the Delete, Swap and Set continuations so they do not run once the token is
        /// cancelled.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly Dictionary<string, IStandardRoom> rooms;
        private readonly Watchable<PinsState> state;
        private readonly IWatchableThread thread;
        private readonly IDisposable roomWatcher;
        /// <summary>
        /// Set only while a room is present and the Pins toggle is on; DeletePin, SwapPins and
        /// SetPin call straight through it.
        /// </summary>
        private StandardRoomWatcherPins stdRoomWatcherPins;
        /// <summary>
        /// Subscription to the room's Enabled stream; disposing it also stops the inner snapshot
        /// stream picked by Switch.
        /// </summary>
        private IDisposable stdRoomWatcherPinsWatcher;
        /// <summary>
        /// These watchers exist only while the room is enabled; each one is null otherwise, so
        /// ClearSubscriptions and the null checks below can tell whether to create it.
        /// </summary>
        private IDisposable deviceCountWatcher;
        private IDisposable accountCountWatcher;
        private IDisposable accountMaxWatcher;
        private IDisposable cloudWatcher;
        private IDisposable accountEnabledWatcher;
        private IDisposable subscribedUdnWatcher;

        private PinsController pinsController;

        private Watchable<IWatchableSnapshot<IMediaPreset>> snapshot;
        private Watchable<IWatchableSnapshot<IMediaPreset>> snapshotSparse;
        /// <summary>
        /// Latest raw snapshots from the room (or empty NullSnapshots), kept so UpdateSnapshots can
        /// rewrap them whenever the pin state changes.
        /// </summary>
        private IWatchableSnapshot<IMediaPreset> currentSnapshot;
        private IWatchableSnapshot<IMediaPreset> currentSnapshotSparse;

        public PinsManager(IWatchableThread thread, ILog log, IWatchable<IModelRoom> currentRoom)
        {
            this.thread = thread;
            this.log = log.With("Kazoo.Core", nameof(PinsManager));
            this.tagManager = new TagManager();
            this.rooms = new Dictionary<string, IStandardRoom>();

            cancellationTokenSource = new CancellationTokenSource();

            // Consumers see empty snapshots until a room delivers real ones.
            currentSnapshot = new NullSnapshot<IMediaPreset>();
            currentSnapshotSparse = new NullSnapshot<IMediaPreset>();

            this.snapshot = new Watchable<IWatchableSnapshot<IMediaPreset>>(thread, "snapshot", currentSnapshot);
            this.snapshotSparse = new Watchable<IWatchableSnapshot<IMediaPreset>>(thread, "snapshotSparse", currentSnapshotSparse);
            this.state = new Watchable<PinsState>(thread, "state", new PinsState());

            // Every room change, including a change to no room, rebuilds the pins watcher for the
            // new room.
            roomWatcher = currentRoom.CreateWatcher(
                r =>
                {
                    CreatePinsWatcher(r?.Room);
                });

            pinsController = new PinsController(this);
        }

        public static bool PinsFeatureEnabled
        {
            get
            {
                // Returns false rather than throwing when no FeatureToggles is registered with
                // Mvx.
                return Mvx.CanResolve<FeatureToggles>() && Mvx.Resolve<FeatureToggles>().Pins;
            }
        }

        public static bool AccountPinsFeatureEnabled
        {
            get
            {
                // Uses the same guard as PinsFeatureEnabled; UpdateSnapshots uses this toggle to
                // decide whether device snapshots are trimmed.
                return Mvx.CanResolve<FeatureToggles>() && Mvx.Resolve<FeatureToggles>().AccountPins;
            }
        }

        public IWatchable<PinsState> State { get { return state; } }

        public IWatchable<IWatchableSnapshot<IMediaPreset>> Snapshot { get { return snapshot; } }

        public IWatchable<IWatchableSnapshot<IMediaPreset>> SnapshotSparse { get { return snapshotSparse; } }

        public void SetEditMode(bool editMode)
        {
            // Scheduled on the watchable thread, so callers on any thread are safe to call it. It
            // copies every field of the current state except EditMode.
            thread.Schedule(() =>
            {
                state.Update(new PinsState(
                    state.Value.Subscribing,
                    state.Value.Available,
                    editMode,
                    state.Value.CountState,
                    state.Value.AccountPinsAvailable,
                    state.Value.CloudConnected,
                    state.Value.SupportedModes,
                    state.Value.SubscribedUdn));
            });
        }

        /// <summary>
        /// Fire-and-forget; a failure from Play is reported to the user through the messenger with
        /// the base exception's message, and success is silent.
        /// </summary>
        public void InvokePin(IMediaPreset pin)
        {
            log.With(nameof(PinsManager), nameof(InvokePin))
                .Write("Invoking Pin with Uri: {0}", pin[tagManager.Pins.Uri].Value);
            pin.Play().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this,
                        EMessageNotificationType.Error,
                        EMessageNotification.PinsInvokeFailure,
                        t.Exception.GetBaseException().Message));
                }
            });
        }

        /// <summary>
        /// Outcome is reported asynchronously. A fault is logged and published as
        /// PinsDeleteFailure, and any other completion is logged as success.
        /// </summary>
        public void DeletePin(uint id)
        {
            stdRoomWatcherPins.Delete(id).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    log.With(nameof(PinsManager), "Delete")
                        .Write(string.Format("Failed to delete pin {0}.", id), t.Exception.GetBaseException());

                    Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this,
                        EMessageNotificationType.Error,
                        EMessageNotification.PinsDeleteFailure));
                }
                else if (t.IsCompleted)
                {
                    log.With(nameof(PinsManager), "Delete")
                        .Write(string.Format("Pin {0} was successfully deleted", id));
                }
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Index and id are passed as pairs to the room watcher; the log messages mention only the
        /// indices.
        /// </summary>
        public void SwapPins(uint index1, uint id1, uint index2, uint id2)
        {
            stdRoomWatcherPins.Swap(index1, id1, index2, id2).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    log.With(nameof(PinsManager), "Swap")
                        .Write(string.Format("Failed to swap pin at {0} with {1}", index1, index2), t.Exception.GetBaseException());

                    Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this,
                        EMessageNotificationType.Error,
                        EMessageNotification.PinsSwapFailure));
                }
                else if (t.IsCompleted)
                {
                    log.With(nameof(PinsManager), "Swap")
                        .Write(string.Format("Pins {0} and {1} were successfully swapped.", index1, index2));
                }
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Writes a pin into slot index on the room, using the same log-and-notify pattern as
        /// DeletePin and SwapPins on failure.
        /// </summary>
        public void SetPin(uint index, string mode, string type, string uri, string title, string description, bool shuffle, string artworkUri)
        {
            stdRoomWatcherPins.Set(index, mode, type, uri, title, description, shuffle, artworkUri).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    log.With(nameof(PinsManager), "Set")
                        .Write(string.Format("Failed to set pin at {0}", index), t.Exception.GetBaseException());

                    Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this,
                        EMessageNotificationType.Error,
                        EMessageNotification.PinsSetFailure));
                }
                else if (t.IsCompleted)
                {
                    log.With(nameof(PinsManager), "Set")
                        .Write(string.Format("Successfully set new pin at {0}", index));
                }
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Delegates entirely to the PinsController built in the constructor.
        /// </summary>
        public bool CanPin(IMediaMetadata metadata)
        {
            return pinsController.CanPin(metadata);
        }

        private void CreatePinsWatcher(IStandardRoom room)
        {
            // Clear out old contents of watchers
            ClearSubscriptions();
            // Order matters: the Enabled subscription is disposed before the room watcher it reads
            // from.
            stdRoomWatcherPinsWatcher?.Dispose();
            stdRoomWatcherPinsWatcher = null;
            stdRoomWatcherPins?.Dispose();
            stdRoomWatcherPins = null;

            // With no room or the toggle off, no room watcher exists and the snapshots fall back
            // to empty ones in the else branch.
            if (room != null && PinsFeatureEnabled)
            {
                stdRoomWatcherPins = new StandardRoomWatcherPins(room, log);
                // Each Enabled value selects a new inner stream of snapshot pairs. Switch drops
                // the previous inner stream, so after a disable only the empty pair is published.
                stdRoomWatcherPinsWatcher = stdRoomWatcherPins.Enabled.ToObservable()
                    .Select(enabled =>
                    {
                        // State is rebuilt first, before the watchers below exist, so Available
                        // and Subscribing reflect the new enabled value straight away.
                        UpdatePinsState(); // Update our state when the room becomes enabled/disabled
                        if (enabled)
                        {
                            // This subscription watches for changes when the room is enabled
                            if (deviceCountWatcher == null)
                            {
                                deviceCountWatcher = stdRoomWatcherPins.DevicePinCountSparse.CreateWatcher(
                                    count => { UpdatePinsState(); });
                            }

                            if (accountCountWatcher == null)
                            {
                                accountCountWatcher = stdRoomWatcherPins.AccountPinCountSparse.CreateWatcher(
                                    count => { UpdatePinsState(); });
                            }

                            if (accountMaxWatcher == null)
                            {
                                accountMaxWatcher = stdRoomWatcherPins.AccountMaxCount.CreateWatcher(
                                    _ => UpdatePinsState());
                            }

                            if (accountEnabledWatcher == null)
                            {
                                accountEnabledWatcher = stdRoomWatcherPins.AccountPinsEnabled.CreateWatcher(
                                    _ => UpdatePinsState());
                            }

                            if (cloudWatcher == null)
                            {
                                cloudWatcher = stdRoomWatcherPins.CloudConnected.CreateWatcher(
                                    _ => UpdatePinsState());
                            }

                            if (subscribedUdnWatcher == null)
                            {
                                subscribedUdnWatcher = stdRoomWatcherPins.SubscribedUdn.CreateWatcher(
                                    _ => UpdatePinsState());
                            }

                            // CombineLatest emits only after both the full and the sparse snapshot
                            // have produced a value, then again on each later change of either.
                            return stdRoomWatcherPins.Snapshot.ToObservable()
                                .CombineLatest(
                                    stdRoomWatcherPins.SnapshotSparse.ToObservable(),
                                    (arg1, arg2) => new { Snapshot = arg1, SnapshotSparse = arg2 }
                               );
                        }
                        else
                        {
                            // Drops the per-room watchers so a disabled room no longer triggers
                            // state rebuilds.
                            ClearSubscriptions();

                            // Two single-value streams combine into exactly one pair of empty
                            // snapshots, which blanks both outputs.
                            return Observable.Return((IWatchableSnapshot<IMediaPreset>)new NullSnapshot<IMediaPreset>())
                                .CombineLatest(
                                    Observable.Return((IWatchableSnapshot<IMediaPreset>)new NullSnapshot<IMediaPreset>()),
                                    (arg1, arg2) => new { Snapshot = arg1, SnapshotSparse = arg2 }
                               );
                        }
                    })
                    .Switch()
                    .Subscribe(r =>
                    {
                        // Stores the raw snapshots before republishing so later state updates can
                        // rewrap the same data.
                        currentSnapshot = r.Snapshot;
                        currentSnapshotSparse = r.SnapshotSparse;
                        UpdateSnapshots();
                    });
            }
            else
            {
                currentSnapshot = new NullSnapshot<IMediaPreset>();
                currentSnapshotSparse = new NullSnapshot<IMediaPreset>();
            }

            // Runs on every room change, so the state is reset even when no new watcher was built.
            UpdatePinsState();
        }

        /// <summary>
        /// Publishes the stored snapshots, wrapping them only in the device-only case. Example:
        /// with Pins on, AccountPins off, an enabled room, DeviceMaxCount 6 and
        /// DevicePinCountSparse 2, the full snapshot reports Total 6 and the sparse one Total 2,
        /// while reads still go to the underlying snapshots.
        /// </summary>
        private void UpdateSnapshots()
        {
            IWatchableSnapshot<IMediaPreset> outSnapshot = currentSnapshot;
            IWatchableSnapshot<IMediaPreset> outSnapshotSparse = currentSnapshotSparse;

            if (PinsFeatureEnabled && !AccountPinsFeatureEnabled)
            {
                // A missing room watcher counts as not enabled, so the raw snapshots pass through.
                if(stdRoomWatcherPins?.Enabled.Value ?? false)
                {
                    outSnapshot = new DevicePinsWatchableSnapshot(currentSnapshot, (int)stdRoomWatcherPins.DeviceMaxCount);
                    outSnapshotSparse = new DevicePinsWatchableSnapshot(currentSnapshotSparse, (int)stdRoomWatcherPins.DevicePinCountSparse.Value);
                }
            }

            snapshot.Update(outSnapshot);
            snapshotSparse.Update(outSnapshotSparse);
        }

        private void UpdatePinsState()
        {
            // Reads watchable values and updates watchables, so it must run on the watchable
            // thread.
            thread.Assert();

            // Defaults are zero counts, account pins off, cloud disconnected, no modes and an
            // empty UDN. They are published unless the room is both subscribed and enabled.
            var countState = new PinCountState(0, 0, 0, 0);
            bool accountEnabled = false;
            bool cloudConnected = false;
            IEnumerable<string> modes = new string[0];
            var subscribedUdn = string.Empty;

            if (stdRoomWatcherPins != null && PinsFeatureEnabled)
            {
                // Subscribing means the room watcher is not yet active.
                var subscribing = !stdRoomWatcherPins.Active.Value;
                var available = stdRoomWatcherPins.Enabled.Value;

                if (!subscribing && available)
                {
                    // Only update values if we have subscribed
                    accountEnabled = stdRoomWatcherPins.AccountPinsEnabled.Value;
                    cloudConnected = stdRoomWatcherPins.CloudConnected.Value;
                    modes = stdRoomWatcherPins.SupportedModes;
                    countState = new PinCountState(stdRoomWatcherPins.DeviceMaxCount, stdRoomWatcherPins.DevicePinCountSparse.Value,
                        stdRoomWatcherPins.AccountMaxCount.Value, stdRoomWatcherPins.AccountPinCountSparse.Value);
                    subscribedUdn = stdRoomWatcherPins.SubscribedUdn.Value;
                }

                // EditMode is carried over from the previous state, because only SetEditMode
                // changes it.
                state.Update(new PinsState(subscribing, available, state.Value.EditMode, countState, accountEnabled, cloudConnected, modes, subscribedUdn));
            }
            else
            {
                // With no room watcher, the state reports subscribing and unavailable, with the
                // default values.
                state.Update(new PinsState(true, false, state.Value.EditMode, countState, accountEnabled, cloudConnected, modes, subscribedUdn));
            }

            // Snapshots are refreshed after every state change because their wrapping depends on
            // the enabled flag and counts read here.
            UpdateSnapshots();
        }

        /// <summary>
        /// Safe to call repeatedly: each watcher is disposed at most once and then nulled.
        /// </summary>
        private void ClearSubscriptions()
        {
            deviceCountWatcher?.Dispose(); deviceCountWatcher = null;
            accountCountWatcher?.Dispose(); accountCountWatcher = null;
            accountMaxWatcher?.Dispose(); accountMaxWatcher = null;
            accountEnabledWatcher?.Dispose(); accountEnabledWatcher = null;
            cloudWatcher?.Dispose(); cloudWatcher = null;
            subscribedUdnWatcher?.Dispose(); subscribedUdnWatcher = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the output snapshots, then per-room watchers, the room watcher and the
        /// controller. The current-room watcher and the state are disposed last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                cancellationTokenSource.Dispose();

                snapshot.Dispose();
                snapshotSparse.Dispose();
                ClearSubscriptions();
                stdRoomWatcherPinsWatcher?.Dispose();
                stdRoomWatcherPinsWatcher = null;
                stdRoomWatcherPins?.Dispose();
                stdRoomWatcherPins = null;

                pinsController?.Dispose();
                pinsController = null;

                roomWatcher.Dispose();
                state.Dispose();
            }
        }

        /// <summary>
        /// Wraps a snapshot so that Total reports a caller-chosen count instead of the inner
        /// snapshot's own total, while reading is delegated unchanged.
        /// </summary>
        private class DevicePinsWatchableSnapshot : IWatchableSnapshot<IMediaPreset>
        {
            private readonly IWatchableSnapshot<IMediaPreset> snapshot;

            public DevicePinsWatchableSnapshot(IWatchableSnapshot<IMediaPreset> snapshot, int total)
            {
                this.snapshot = snapshot;
                this.total = total;
            }

            /// <summary>
            /// No alphabetic index is offered for device pins.
            /// </summary>
            public IEnumerable<uint> Alpha { get { return null; } }

            public uint Total { get { return (uint)total; } }

            private int total;

            /// <summary>
            /// Reads are passed through with the same index, count, token and callback; the wrapper
            /// does not bound them by Total.
            /// </summary>
            public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<IMediaPreset>> aCallback)
            {
                snapshot.Read(aIndex, aCount, aCancellationToken, aCallback);
            }
        }
    }
}
