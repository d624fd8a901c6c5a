/*
 * Keeps one StandardRoom per topology room, lists them by name and works out which rooms listen to
 * which. Rooms being added or removed, the sender list changing, and static receivers being
 * registered or dropped all end in UpdateZones. UpdateZones first sets each room's sender, then
 * each receiver, then each room's listeners, because each step reads what the step before it set.
 * A static registration takes the place of the room's ListeningTo uri when its receiver is picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.Os.App
{
    /// <summary>
    /// The rooms of the network's topology as standard rooms, with their zones: a room listens to
    /// another when its receiver plays that room's sender, or when it is registered as a static
    /// zone receiver of it. Everything runs on the network's thread.
    /// </summary>
    public class StandardHouse : IStandardHouse, IStaticZoneReceiversCollection, IUnorderedWatcher<ITopologyRoom>
    {
        private readonly ITopologyNetwork iNetwork;
        private readonly IWatchableUnordered<ITopologyRoom> iTopologyRooms;
        private readonly ohLog.ILog iLog;
        private readonly WatchableOrdered<IStandardRoom> iRoomsAvailable;
        private readonly WatchableOrdered<IStandardRoom> iRooms;
        private readonly Watchable<bool> iHasMultiroom;
        /// <summary>
        /// Its values are the set of rooms that UpdateZones and AddStaticZoneReceiver search.
        /// </summary>
        private readonly Dictionary<ITopologyRoom, StandardRoom> iLookup = new Dictionary<ITopologyRoom, StandardRoom>();
        /// <summary>
        /// One watcher per room; it is built with the rooms known at that moment and is told of
        /// later adds and removes.
        /// </summary>
        private readonly Dictionary<StandardRoom, StaticZoneReceiversWatcher> iStaticWatchers = new Dictionary<StandardRoom, StaticZoneReceiversWatcher>();
        /// <summary>
        /// Maps a receiving room to the room it is statically registered to listen to.
        /// </summary>
        private readonly Dictionary<StandardRoom, StandardRoom> iStaticSenders = new Dictionary<StandardRoom, StandardRoom>();
        private readonly SendersList iSendersList;
        private HiddenRoomsFilter iFilter;
        private IDisposable iSendersWatcher;
        private IEnumerable<IProxySender> iSenders = Enumerable.Empty<IProxySender>();
        /// <summary>
        /// iUpdating and iDirty stop UpdateZones from running inside itself; a nested call only
        /// sets iDirty.
        /// </summary>
        private bool iUpdating;
        private bool iDirty;

        public StandardHouse(ITopologyNetwork aNetwork, IWatchableUnordered<ITopologyRoom> aRooms, ohLog.ILog aLog)
        {
            iNetwork = aNetwork;
            iTopologyRooms = aRooms;
            iLog = aLog;
            iRoomsAvailable = new WatchableOrdered<IStandardRoom>(aNetwork);
            iRooms = new WatchableOrdered<IStandardRoom>(aNetwork);
            iHasMultiroom = new Watchable<bool>(aNetwork, "HasMultiroom", false);
            iSendersList = new SendersList(aNetwork);
            aNetwork.Execute(() =>
            {
                iFilter = new HiddenRoomsFilter(iRoomsAvailable, iRooms, aLog, false);
                iSendersWatcher = iSendersList.Senders.CreateWatcher(senders =>
                {
                    iSenders = senders;
                    // An empty sender list gives false; one or more senders gives true.
                    iHasMultiroom.Update(senders.Any());
                    UpdateZones();
                });
                aRooms.AddWatcher(this);
            });
        }

        public IWatchableOrdered<IStandardRoom> Rooms { get { return iRooms; } }

        public IWatchableOrdered<IStandardRoom> RoomsAvailable { get { return iRoomsAvailable; } }

        public IWatchable<bool> HasMultiroom { get { return iHasMultiroom; } }

        internal ohLog.ILog Log { get { return iLog; } }

        internal IWatchableThread Thread { get { return iNetwork; } }

        public void Dispose()
        {
            iNetwork.Execute(() =>
            {
                iTopologyRooms.RemoveWatcher(this);
                // The keys are copied first because UnorderedRemove takes entries out of iLookup
                // during the loop.
                foreach (var room in iLookup.Keys.ToArray())
                {
                    UnorderedRemove(room);
                }
                iFilter.Dispose();
                iSendersWatcher.Dispose();
                iRoomsAvailable.Dispose();
                iRooms.Dispose();
                iHasMultiroom.Dispose();
            });
            iSendersList.Dispose();
        }

        public void UnorderedOpen()
        {
        }

        public void UnorderedInitialised()
        {
        }

        public void UnorderedClose()
        {
        }

        public void UnorderedAdd(ITopologyRoom aItem)
        {
            var room = new StandardRoom(this, aItem);
            iLookup.Add(aItem, room);
            // Existing watchers hear of the new room here; the new room's own watcher instead
            // receives every room, itself included, when it is constructed.
            foreach (var watcher in iStaticWatchers.Values)
            {
                watcher.RoomAdded(room);
            }
            iRoomsAvailable.AddByName(room, r => r.Name);
            iStaticWatchers.Add(room, new StaticZoneReceiversWatcher(iNetwork, this, room, iLookup.Values.ToArray()));
            UpdateZones();
        }

        public void UnorderedRemove(ITopologyRoom aItem)
        {
            var room = iLookup[aItem];
            iLookup.Remove(aItem);
            iStaticWatchers[room].Dispose();
            iStaticWatchers.Remove(room);
            foreach (var watcher in iStaticWatchers.Values)
            {
                watcher.RoomRemoved(room);
            }
            // Drops each registration in which the removed room is either the receiver or the
            // sender; ToArray lets entries be removed while looping.
            foreach (var entry in iStaticSenders.Where(e => e.Key == room || e.Value == room).ToArray())
            {
                iStaticSenders.Remove(entry.Key);
            }
            iRoomsAvailable.Remove(room);
            room.Left();
            room.Dispose();
            UpdateZones();
        }

        public bool AddStaticZoneReceiver(IDevice aDevice, IStandardRoom aRoom)
        {
            // The sender is the first room with a group on aDevice; a device found in no room, or
            // only in aRoom itself, fails the registration.
            var sender = iLookup.Values.FirstOrDefault(r => r.Groups.Value.Any(g => g.Device == aDevice));
            if (sender == null || sender == aRoom)
            {
                return false;
            }
            // The indexer replaces any earlier registration for aRoom, so a room has at most one
            // static sender; aRoom must be a StandardRoom or the cast throws.
            iStaticSenders[(StandardRoom)aRoom] = sender;
            UpdateZones();
            return true;
        }

        public void RemoveStaticZoneReceiver(IDevice aDevice, IStandardRoom aRoom)
        {
            // aDevice is not used; the entry is found by the receiving room alone, and zones are
            // only recomputed when one was removed.
            if (iStaticSenders.Remove((StandardRoom)aRoom))
            {
                UpdateZones();
            }
        }

        /// <summary>
        /// Works every room's sender, receiver and listeners out again; a call made while this runs
        /// (from a watcher it notifies) makes it run once more.
        /// </summary>
        internal void UpdateZones()
        {
            if (iUpdating)
            {
                iDirty = true;
                return;
            }
            iUpdating = true;
            do
            {
                // Each pass recomputes all rooms from scratch, so a rerun caused by a watcher sees
                // the newest state.
                iDirty = false;
                var rooms = iLookup.Values.ToArray();
                foreach (var room in rooms)
                {
                    // A room's sender is the first entry in the sender list whose device is in one
                    // of the room's groups, or null if there is none.
                    room.UpdateSender(iSenders.FirstOrDefault(s => room.Groups.Value.Any(g => g.Device == s.Device)));
                }
                foreach (var room in rooms)
                {
                    StandardRoom sender;
                    var isStatic = iStaticSenders.TryGetValue(room, out sender);
                    if (!isStatic)
                    {
                        var uri = room.ListeningTo;
                        // With no static entry, the room listens to another room whose SenderUri
                        // equals its ListeningTo uri; r != room keeps a room from matching its own
                        // sender.
                        sender = uri == null ? null : rooms.FirstOrDefault(r => r != room && r.SenderUri == uri);
                    }
                    room.UpdateReceiver(isStatic, sender == null ? null : sender.ZoneSender.Value);
                }
                foreach (var room in rooms)
                {
                    // A room's listeners are all rooms whose receiver points to a zone sender
                    // belonging to this room; it uses the receivers set in the previous loop.
                    room.UpdateListeners(rooms.Where(r => r.ZoneReceiver.Value.ZoneSender != null && r.ZoneReceiver.Value.ZoneSender.Room == room));
                }
            }
            while (iDirty);
            iUpdating = false;
        }
    }
}
