/*
 * Models one room for the app: it passes the topology room's standby, groups and sources through,
 * and keeps the zone state that StandardHouse works out. Whenever the room's current source, its
 * receiver's sender metadata or its own sender's metadata changes, the room calls
 * iHouse.UpdateZones. New zone state comes in through UpdateSender, UpdateReceiver and
 * UpdateListeners, and the first two publish only when their value differs.
 * DeviceProxy<TValue,TProxy> keeps a long-lived proxy that follows a watchable's device.
 * DeviceProxy.Run makes a short-lived proxy for one action, used here for radio playback and a
 * config setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A room of the house: the topology room's standby, groups and sources, its zone as sender and
    /// as receiver (the house works these out), and controllers for what it plays.
    /// </summary>
    internal class StandardRoom : IStandardRoom, IDisposable
    {
        private readonly StandardHouse iHouse;
        private readonly ITopologyRoom iRoom;
        private readonly IWatchableThread iThread;
        private readonly Watchable<IZoneSender> iZoneSender;
        private readonly Watchable<IZoneReceiver> iZoneReceiver;
        private readonly WatchableOrdered<IStandardRoom> iListeners;
        private readonly Watchable<bool> iHasListeners;
        private readonly Watchable<bool> iCanAddListeners;
        /// <summary>
        /// Callbacks added by Join; Left runs each of them once.
        /// </summary>
        private readonly List<Action> iJoined = new List<Action>();
        private readonly IDisposable iSourceWatcher;
        /// <summary>
        /// The proxy follows the first receiver source's device; its sender metadata feeds
        /// ListeningTo.
        /// </summary>
        private readonly DeviceProxy<IEnumerable<ITopologySource>, IProxyReceiver> iReceiver;
        /// <summary>
        /// Created in the receiver's open callback and disposed in its close callback.
        /// </summary>
        private IDisposable iReceiverWatcher;
        private ISenderMetadata iReceiverMetadata;
        /// <summary>
        /// Re-runs the house's zone update whenever the current sender's metadata changes.
        /// </summary>
        private IDisposable iSenderWatcher;

        public StandardRoom(StandardHouse aHouse, ITopologyRoom aRoom)
        {
            iHouse = aHouse;
            iRoom = aRoom;
            iThread = aHouse.Thread;
            iListeners = new WatchableOrdered<IStandardRoom>(iThread);
            iHasListeners = new Watchable<bool>(iThread, "HasListeners", false);
            iCanAddListeners = new Watchable<bool>(iThread, "CanAddListeners", false);
            // Starts with no sender, and with the receiver disabled and not static.
            iZoneSender = new Watchable<IZoneSender>(iThread, "ZoneSender", new ZoneSenderValue(this, null));
            iZoneReceiver = new Watchable<IZoneReceiver>(iThread, "ZoneReceiver", new ZoneReceiverValue(false, false, null));
            iReceiver = new DeviceProxy<IEnumerable<ITopologySource>, IProxyReceiver>(aRoom.Sources,
                sources => sources.Where(s => s.IsReceiverSource()).Select(s => s.Device).FirstOrDefault(),
                receiver => iReceiverWatcher = receiver.Metadata.CreateWatcher(m =>
                {
                    // Stored before the house recomputes, because ListeningTo reads it.
                    iReceiverMetadata = m;
                    iHouse.UpdateZones();
                }),
                () =>
                {
                    // Runs only after the proxy had opened, so iReceiverWatcher is set; clearing
                    // the metadata makes ListeningTo return null.
                    iReceiverWatcher.Dispose();
                    iReceiverMetadata = null;
                    iHouse.UpdateZones();
                });
            // ListeningTo depends on the current source, so every source change re-runs the zone
            // update.
            iSourceWatcher = aRoom.Source.CreateWatcher(s => iHouse.UpdateZones());
        }

        /// <summary>
        /// Id and Name are both the topology room's name.
        /// </summary>
        public string Id { get { return iRoom.Name; } }

        public string Name { get { return iRoom.Name; } }

        public IWatchable<EStandby> Standby { get { return iRoom.Standby; } }

        public IWatchable<IEnumerable<ITopologyGroup>> Groups { get { return iRoom.Groups; } }

        public IWatchable<IEnumerable<ITopologySource>> Sources { get { return iRoom.Sources; } }

        public IWatchable<ITopologySource> Source { get { return iRoom.Source; } }

        public IWatchable<IZoneSender> ZoneSender { get { return iZoneSender; } }

        public IWatchable<IZoneReceiver> ZoneReceiver { get { return iZoneReceiver; } }

        internal IWatchableThread Thread { get { return iThread; } }

        internal ohLog.ILog Log { get { return iHouse.Log; } }

        internal IWatchableOrdered<IStandardRoom> Listeners { get { return iListeners; } }

        internal IWatchable<bool> HasListeners { get { return iHasListeners; } }

        internal IWatchable<bool> CanAddListeners { get { return iCanAddListeners; } }

        /// <summary>
        /// The uri of the sender this room's receiver plays, while the receiver is the room's source.
        /// </summary>
        internal string ListeningTo
        {
            get
            {
                var source = iRoom.Source.Value;
                // A receiver source that is current but set to a sender with an empty Uri gives
                // null, the same as not listening.
                if (source == null || !source.IsReceiverSource() || iReceiverMetadata == null || string.IsNullOrEmpty(iReceiverMetadata.Uri))
                {
                    return null;
                }
                return iReceiverMetadata.Uri;
            }
        }

        internal string SenderUri
        {
            get
            {
                var sender = iZoneSender.Value.Sender;
                // Null when there is no sender or its metadata has not arrived yet.
                return sender == null || sender.Metadata.Value == null ? null : sender.Metadata.Value.Uri;
            }
        }

        internal void UpdateSender(IProxySender aSender)
        {
            // The same proxy keeps its existing watcher and value.
            if (aSender == iZoneSender.Value.Sender)
            {
                return;
            }
            // The old sender's watcher goes before the new one is made, so only the current sender
            // triggers the zone update.
            iSenderWatcher?.Dispose();
            iSenderWatcher = aSender?.Metadata.CreateWatcher(m => iHouse.UpdateZones());
            iZoneSender.Update(new ZoneSenderValue(this, aSender));
            // Listeners can be added only while the room has a sender.
            iCanAddListeners.Update(aSender != null);
        }

        internal void UpdateReceiver(bool aIsStatic, IZoneSender aZoneSender)
        {
            // A static receiver counts as enabled even when the room has no receiver device.
            var enabled = aIsStatic || iReceiver.Device != null;
            var current = iZoneReceiver.Value;
            // Compared field by field because every ZoneReceiverValue is a new object; an
            // identical result leaves the watchable untouched.
            if (current.Enabled != enabled || current.IsStatic != aIsStatic || current.ZoneSender != aZoneSender)
            {
                iZoneReceiver.Update(new ZoneReceiverValue(enabled, aIsStatic, aZoneSender));
            }
        }

        internal void UpdateListeners(IEnumerable<IStandardRoom> aListeners)
        {
            var listeners = aListeners.ToList();
            // For example, listeners [A, B] and a new list [B, C] remove A and then add C, and B
            // is left in place.
            foreach (var room in iListeners.Values.Except(listeners))
            {
                iListeners.Remove(room);
            }
            // New rooms are added in ordinal name order, and AddByName places each one by name.
            foreach (var room in listeners.Except(iListeners.Values).OrderBy(r => r.Name, StringComparer.Ordinal))
            {
                iListeners.AddByName(room, r => r.Name);
            }
            // Updated on every call, even when the list did not change.
            iHasListeners.Update(listeners.Any());
        }

        public void SetStandby(bool aValue)
        {
            iRoom.SetStandby(aValue);
        }

        public void GroupWith(IStandardRoom aRoom)
        {
            var sender = aRoom.ZoneSender.Value.Sender;
            var receiver = iReceiver.Proxy;
            // Needs both the other room's sender and this room's receiver proxy, which may not
            // have arrived yet.
            if (sender == null || receiver == null)
            {
                Log.Write(string.Format("{0} cannot listen to {1}", Name, aRoom.Name));
                return;
            }
            // Points the receiver at the sender's current metadata and then starts it; neither
            // task is awaited.
            receiver.SetSender(sender.Metadata.Value);
            receiver.Play();
        }

        public void UnGroup()
        {
            var receiver = iReceiver.Proxy;
            if (receiver == null)
            {
                return;
            }
            // Stops listening, then switches the receiver's group to the first other visible
            // source in that group, if there is one, so the room moves off the receiver source.
            receiver.Stop();
            var receiverSource = iRoom.Sources.Value.FirstOrDefault(s => s.IsReceiverSource());
            var other = iRoom.Sources.Value.FirstOrDefault(s => s.Visible && !s.IsReceiverSource() && s.Group == receiverSource.Group);
            if (other != null)
            {
                other.Group.SetSourceIndex(other.Index);
            }
        }

        public void Join(Action aLeft)
        {
            iJoined.Add(aLeft);
        }

        public void Unjoin(Action aLeft)
        {
            iJoined.Remove(aLeft);
        }

        internal void Left()
        {
            // Iterates a copy, so a callback can call Unjoin without disturbing the loop; clearing
            // afterwards means each callback runs at most once per Join.
            foreach (var action in iJoined.ToArray())
            {
                action();
            }
            iJoined.Clear();
        }

        public Task Play(string aUri, IMediaMetadata aMetadata)
        {
            var radio = iRoom.Sources.Value.FirstOrDefault(s => s.IsRadioSource());
            if (radio == null)
            {
                // With no radio source, the returned task fails instead of the method throwing.
                return Task.FromException(new NotSupportedException(Name + " has no radio"));
            }
            // Makes a temporary radio proxy for this call; Play runs only if SetChannel succeeded.
            return DeviceProxy.Run<IProxyRadio>(iThread, radio.Device, async proxy =>
            {
                await proxy.SetChannel(aUri, aMetadata);
                await proxy.Play();
            });
        }

        public Task PlayMix(string aUri)
        {
            // Takes the same path as Play, with null metadata.
            return Play(aUri, null);
        }

        /// <summary>
        /// Sets the player's "RadioTuneInUserName" key; a room without a radio source on a player with
        /// the config service has no presets to change.
        /// </summary>
        public Task SetRadioPresetAccount(string aAccount)
        {
            // Only a radio source whose group has the ConfigApp attribute qualifies.
            var radio = iRoom.Sources.Value.FirstOrDefault(s => s.IsRadioSource() && s.Group.Attributes.Contains("ConfigApp"));
            if (radio == null)
            {
                return Task.CompletedTask;
            }
            return DeviceProxy.Run<IProxyConfigApp>(iThread, radio.Device, proxy => proxy.SetValue("RadioTuneInUserName", aAccount));
        }

        public IStandardRoomController CreateController()
        {
            return new StandardRoomController(this);
        }

        public IStandardRoomInfo CreateInfoController()
        {
            return new StandardRoomInfo(this);
        }

        public IStandardRoomTime CreateTimeController()
        {
            return new StandardRoomTime(this);
        }

        public IVolumeController CreateVolumeController()
        {
            return new RoomVolumeController(this);
        }

        public void Dispose()
        {
            // Source and sender watchers go first, then the receiver proxy, whose close callback
            // still runs if its proxy was open, and finally the watchables.
            iSourceWatcher.Dispose();
            iSenderWatcher?.Dispose();
            iReceiver.Dispose();
            iListeners.Dispose();
            iZoneSender.Dispose();
            iZoneReceiver.Dispose();
            iHasListeners.Dispose();
            iCanAddListeners.Dispose();
        }

        public override string ToString()
        {
            return Name;
        }

        private class ZoneSenderValue : IZoneSender
        {
            /// <summary>
            /// Holds the sender fixed but reads listener state live from the room.
            /// </summary>
            private readonly StandardRoom iRoom;

            public ZoneSenderValue(StandardRoom aRoom, IProxySender aSender)
            {
                iRoom = aRoom;
                Sender = aSender;
            }

            public IProxySender Sender { get; }
            public IStandardRoom Room { get { return iRoom; } }
            public IWatchableOrdered<IStandardRoom> Listeners { get { return iRoom.Listeners; } }
            public IWatchable<bool> HasListeners { get { return iRoom.HasListeners; } }
            public IWatchable<bool> CanAddListeners { get { return iRoom.CanAddListeners; } }

            public IVolumeController CreateVolumeController()
            {
                return new ZoneVolumeController(iRoom);
            }
        }

        private class ZoneReceiverValue : IZoneReceiver
        {
            public ZoneReceiverValue(bool aEnabled, bool aIsStatic, IZoneSender aZoneSender)
            {
                Enabled = aEnabled;
                IsStatic = aIsStatic;
                ZoneSender = aZoneSender;
            }

            public bool Enabled { get; }
            public bool IsStatic { get; }
            public IZoneSender ZoneSender { get; }
        }
    }

    /// <summary>
    /// Holds a proxy of the device a watchable names: a new device replaces the proxy (aClose runs
    /// for the old one, aOpen once the new one arrives). Used on the watchable thread.
    /// </summary>
    internal class DeviceProxy<TValue, TProxy> : IDisposable where TProxy : class, IDisposable
    {
        private readonly Action<TProxy> iOpen;
        private readonly Action iClose;
        private readonly IDisposable iWatcher;
        /// <summary>
        /// Cancels a proxy creation still in flight when the device changes or on disposal.
        /// </summary>
        private CancellationTokenSource iCancellation;
        /// <summary>
        /// Set by Dispose so that a late watchable update opens nothing.
        /// </summary>
        private bool iDisposed;

        public DeviceProxy(IWatchable<TValue> aWatchable, Func<TValue, IDevice> aDevice, Action<TProxy> aOpen, Action aClose)
        {
            iOpen = aOpen;
            iClose = aClose;
            iWatcher = aWatchable.CreateWatcher(v =>
            {
                if (iDisposed)
                {
                    return;
                }
                var device = aDevice(v);
                // Compares references: the same device keeps its proxy, and only a change closes
                // the old one.
                if (device != Device)
                {
                    // For example, going from device A to B cancels A's pending creation, runs
                    // aClose and disposes A's proxy if it had opened, then starts creating B's.
                    Close();
                    Device = device;
                    // A null device only closes the old proxy; no new one is made.
                    if (device != null)
                    {
                        iCancellation = new CancellationTokenSource();
                        device.Create<TProxy>(p =>
                        {
                            Proxy = p;
                            iOpen(p);
                        }, iCancellation.Token);
                    }
                }
            });
        }

        public IDevice Device { get; private set; }

        public TProxy Proxy { get; private set; }

        private void Close()
        {
            iCancellation?.Cancel();
            iCancellation = null;
            // aClose runs only for a proxy that had opened, so it always pairs with an earlier
            // aOpen.
            if (Proxy != null)
            {
                iClose();
                Proxy.Dispose();
                Proxy = null;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (!iDisposed)
            {
                iDisposed = true;
                iWatcher.Dispose();
                Close();
            }
        }
    }

    internal static class DeviceProxy
    {
        /// <summary>
        /// Creates a proxy of the device, runs aAction with it and disposes it; the task ends with
        /// aAction's.
        /// </summary>
        public static Task Run<T>(IWatchableThread aThread, IDevice aDevice, Func<T, Task> aAction) where T : IDisposable
        {
            // Completes when aAction's task ends; the bool carries no meaning.
            var tcs = new TaskCompletionSource<bool>();
            // Creation starts on the watchable thread; CancellationToken.None means it is never
            // cancelled.
            aThread.Schedule(() => aDevice.Create<T>(proxy =>
            {
                aAction(proxy).ContinueWith(t =>
                {
                    // The continuation may run off the watchable thread, so disposal is sent back
                    // to that thread.
                    aThread.Schedule(proxy.Dispose);
                    // Only a fault fails the returned task; a cancelled aAction completes it like
                    // a success.
                    if (t.IsFaulted)
                    {
                        // Passes on every inner exception rather than the wrapping
                        // AggregateException.
                        tcs.TrySetException(t.Exception.InnerExceptions);
                    }
                    else
                    {
                        tcs.TrySetResult(true);
                    }
                });
            }, CancellationToken.None));
            return tcs.Task;
        }
    }
}
