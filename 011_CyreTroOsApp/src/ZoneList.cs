/*
 * Keeps a name-sorted, watchable list of the other rooms that could be added as listeners to this
 * room's zone. These are rooms whose zone receiver is enabled and not static, minus the rooms
 * already listening and minus the room this one currently receives from. The list is empty
 * whenever the sender reports that it cannot add listeners. Watchers on this room's receiver and
 * sender, and on every other room's receiver, update the cached fields. Each change calls Refresh,
 * which compares the wanted set with Values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.Os.App
{
    public class ZoneList : WatchableOrdered<IStandardRoom>
    {
        private readonly IStandardRoom room;
        private readonly IWatchableOrdered<IStandardRoom> rooms;
        private readonly IDisposable roomsWatcher;
        private readonly IList<IStandardRoom> enabledZoneReceivers;

        private readonly IDisposable receiverWatcher;
        private readonly IDisposable senderWatcher;
        private IDisposable listenersWatcher;
        private List<IDisposable> zoneReceiverWatchers;

        /// <summary>
        /// This is the room of the sender that this room's receiver follows, or null when it
        /// follows none; this room is kept out of the list.
        /// </summary>
        private IStandardRoom currentSender;
        private IEnumerable<IStandardRoom> listeners;
        private IDisposable canAddListenersWatcher;
        private bool canAddListeners;

        public ZoneList(IWatchableThread thread, IStandardRoom room, IWatchableOrdered<IStandardRoom> rooms) : base(thread)
        {
            this.room = room;
            this.rooms = rooms;

            listeners = Enumerable.Empty<IStandardRoom>();
            enabledZoneReceivers = new List<IStandardRoom>();

            receiverWatcher = room.ZoneReceiver.CreateWatcher(value =>
            {
                // Refreshes only when the sender's room actually changes, so a repeated report of
                // the same sender leaves the list alone.
                var newSender = value.ZoneSender == null ? null : value.ZoneSender.Room;

                if (currentSender != newSender)
                {
                    currentSender = newSender;
                    Refresh();
                }
            });

            senderWatcher = room.ZoneSender.CreateWatcher(value =>
            {
                // Each new sender value replaces the previous listener and capability watchers, so
                // only the current sender's state feeds Refresh.
                listenersWatcher?.Dispose();
                listenersWatcher = value.Listeners.CreateWatcher(values =>
                {
                    listeners = values;
                    Refresh();
                });

                canAddListenersWatcher?.Dispose();
                canAddListenersWatcher = value.CanAddListeners.CreateWatcher(v =>
                {
                    canAddListeners = v;
                    Refresh();
                });
            });

            zoneReceiverWatchers = new List<IDisposable>();
            roomsWatcher = this.rooms.CreateWatcher(values =>
            {
                // Emptying the enabled set and then refreshing removes every entry; the new
                // per-room watchers add rooms back as they report enabled receivers.
                enabledZoneReceivers.Clear();
                Refresh();

                // Clear out all the receiver watchers ready for re-recreation.
                foreach (var watcher in zoneReceiverWatchers)
                    watcher.Dispose();
                zoneReceiverWatchers.Clear();

                // Setup watchers to track enabled receivers.
                foreach (var r in this.rooms.Values)
                {
                    // The room is never offered as a listener to itself.
                    if (r == this.room)
                        continue;

                    zoneReceiverWatchers.Add(r.ZoneReceiver.CreateWatcher(zr =>
                        {
                            // Both branches check membership first, so a repeated report of the
                            // same state neither duplicates nor refreshes.
                            if (IsEnabled(zr) && !enabledZoneReceivers.Contains(r))
                            {
                                enabledZoneReceivers.Add(r);
                                Refresh();
                            }
                            else if (!IsEnabled(zr) && enabledZoneReceivers.Contains(r))
                            {
                                enabledZoneReceivers.Remove(r);
                                Refresh();
                            }
                        }));
                }
            });
        }

        private bool IsEnabled(IZoneReceiver zoneReceiver)
        {
            return zoneReceiver.Enabled && !zoneReceiver.IsStatic;
        }

        private void Refresh()
        {
            // For example, with enabled receivers {A, B, C}, listeners {B} and sender C, the
            // wanted set is {A}; if Values holds {A, D}, nothing is added and D is removed.
            var newRooms = canAddListeners
                               ? enabledZoneReceivers.Except(listeners).Except(new[] { currentSender })
                               : Enumerable.Empty<IStandardRoom>();
            // This is copied into a list because added and removed are lazy, and AddRoom and
            // RemoveRoom change Values while those sequences are being enumerated.
            var oldRooms = Values.ToList();

            var added = newRooms.Except(oldRooms);
            var removed = oldRooms.Except(newRooms);

            foreach (var r in added)
                AddRoom(r);
            foreach (var r in removed)
                RemoveRoom(r);
        }

        public override void Dispose()
        {
            // Releases every watcher before resetting the cached state and disposing the base
            // list.
            roomsWatcher.Dispose();
            foreach (var watcher in zoneReceiverWatchers)
                watcher.Dispose();
            zoneReceiverWatchers.Clear();

            receiverWatcher.Dispose();
            senderWatcher.Dispose();

            canAddListenersWatcher?.Dispose();
            canAddListenersWatcher = null;

            listenersWatcher?.Dispose();
            listenersWatcher = null;

            enabledZoneReceivers.Clear();
            listeners = Enumerable.Empty<IStandardRoom>();
            currentSender = null;

            base.Dispose();
        }

        private void AddRoom(IStandardRoom aRoom)
        {
            // Counts the leading rooms whose names sort at or before the new name, e.g. adding
            // Hall to [Den, Kitchen] stops at Kitchen and inserts at index 1. Equal names go after
            // existing ones, and string CompareTo is culture-sensitive.
            uint index = 0;
            foreach (var room in Values)
            {
                if (aRoom.Name.CompareTo(room.Name) < 0)
                    break;
                index++;
            }
            Add(aRoom, index);
        }

        private void RemoveRoom(IStandardRoom aRoom)
        {
            Remove(aRoom);
        }
    }
}
