/*
 * Three internal classes keep room and sender state in step with a watchable topology.
 * StaticZoneReceiversWatcher follows one room's source. When that source's group has the
 * "ZoneReceiver" attribute, it watches the group's sender and registers the sender's device with
 * the house as a static zone receiver for the room, removing the previous device first.
 * SendersList subscribes to the network's devices, creates a proxy sender for each device
 * asynchronously, and keeps the proxies in an ordered watchable list sorted by metadata name.
 * HiddenRoomsFilter mirrors an ordered room list into a filtered list, leaving out rooms whose
 * only group is a zone receiver, and inserts each shown room in name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Net.Core;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Registration with the house is tracked by isStaticZoneReceiver, so the house sees at most
    /// one outstanding add from this watcher, and a remove only after a successful add.
    /// </summary>
    internal class StaticZoneReceiversWatcher : IDisposable
    {
        private readonly IWatchableThread thread;
        private readonly IStaticZoneReceiversCollection house;
        private readonly IStandardRoom room;
        /// <summary>
        /// Holds one group watcher per room. Adding the same room twice throws from Dictionary.Add,
        /// and removing an unknown room throws from the indexer in RoomRemoved.
        /// </summary>
        private readonly IDictionary<IStandardRoom, IDisposable> groupWatchers;
        private readonly IDisposable sourceWatcher;

        private IDisposable senderWatcher;
        /// <summary>
        /// The device most recently handed to TryAddStaticZoneReceiver. It is null when no enabled
        /// sender with a device is known.
        /// </summary>
        private IDevice senderDevice;
        /// <summary>
        /// True only while the last house.AddStaticZoneReceiver call returned true and no remove
        /// has followed.
        /// </summary>
        private bool isStaticZoneReceiver;
        private bool disposed;

        public StaticZoneReceiversWatcher(IWatchableThread thread, IStaticZoneReceiversCollection house, IStandardRoom room, IEnumerable<IStandardRoom> rooms)
        {
            this.thread = thread;
            this.house = house;
            this.room = room;
            groupWatchers = new Dictionary<IStandardRoom, IDisposable>();

            // Rooms known at construction go through the same path as rooms added later.
            foreach (var r in rooms)
            {
                RoomAdded(r);
            }
            // Each source change disposes the previous sender watcher. A new sender watcher is
            // created only when the new source group carries the "ZoneReceiver" attribute.
            sourceWatcher = this.room.Source.CreateWatcher(src => {
                if (!disposed)
                {
                    if (senderWatcher != null)
                    {
                        senderWatcher.Dispose();
                    }
                    if (src.Group.Attributes.Contains("ZoneReceiver"))
                    {
                        senderWatcher = src.Group.Sender.CreateWatcher(sender => {
                            if (!disposed)
                            {
                                // The old device is removed before the new one is added. Without
                                // this, isStaticZoneReceiver would still be true and
                                // TryAddStaticZoneReceiver would skip the new device.
                                if (senderDevice != null)
                                {
                                    // The local copy lets the field be cleared first, while the
                                    // removal still receives the old device.
                                    var device = senderDevice;
                                    senderDevice = null;
                                    TryRemoveStaticZoneReceiver(device);
                                }
                                // A disabled sender, or one without a device, leaves senderDevice
                                // null, so nothing is registered.
                                if (sender.Enabled && sender.Device != null)
                                {
                                    senderDevice = sender.Device;
                                    TryAddStaticZoneReceiver(senderDevice);
                                }
                            }
                        });
                    }
                }
            });
        }

        public void RoomAdded(IStandardRoom room)
        {
            groupWatchers.Add(room, room.Groups.CreateWatcher(groups => {
                // Retries the add when this room's groups now include the sender's device and the
                // house has not accepted it yet. For example, this covers an earlier
                // AddStaticZoneReceiver call that returned false.
                if (groups.Any(g => g.Device == senderDevice && !isStaticZoneReceiver))
                {
                    TryAddStaticZoneReceiver(senderDevice);
                }
            }));
        }

        public void RoomRemoved(IStandardRoom room)
        {
            // Mirror of the retry in RoomAdded: if the departing room holds the registered
            // sender's device, the registration is withdrawn before the room's watcher goes.
            if (room.Groups.Value.Any(g => g.Device == senderDevice && isStaticZoneReceiver))
            {
                TryRemoveStaticZoneReceiver(senderDevice);
            }
            var watcher = groupWatchers[room];
            groupWatchers.Remove(room);
            watcher.Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // All teardown runs through the watchable thread. Setting disposed first makes any
                // later source or sender callback do nothing.
                thread.Execute(() =>
                {
                    disposed = true;
                    if (senderWatcher != null)
                    {
                        senderWatcher.Dispose();
                    }
                    senderWatcher = null;
                    sourceWatcher.Dispose();
                    // The keys are copied because RoomRemoved removes entries from groupWatchers.
                    // Enumerating the live key collection while it changes would throw
                    // InvalidOperationException.
                    foreach (var r in groupWatchers.Keys.ToArray())
                    {
                        RoomRemoved(r);
                    }
                    Do.Assert(groupWatchers.Count() == 0);
                    senderDevice = null;
                });
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The house's return value decides the flag, so a refused add leaves the flag false and a
        /// group change can try again.
        /// </summary>
        private void TryAddStaticZoneReceiver(IDevice device)
        {
            Do.Assert(device != null, "AddStaticZoneReceiver: Device is null");
            if (!isStaticZoneReceiver)
            {
                isStaticZoneReceiver = house.AddStaticZoneReceiver(device, room);
            }
        }

        /// <summary>
        /// The flag is cleared after the house call, so a second remove for the same device does
        /// nothing.
        /// </summary>
        private void TryRemoveStaticZoneReceiver(IDevice device)
        {
            Do.Assert(device != null, "RemoveStaticZoneReceiver: Device is null");
            if (isStaticZoneReceiver)
            {
                house.RemoveStaticZoneReceiver(device, room);
                isStaticZoneReceiver = false;
            }
        }
    }

    /// <summary>
    /// Sender proxies are created per device through callbacks and exposed as a list kept sorted by
    /// sender name.
    /// </summary>
    internal class SendersList : IUnorderedWatcher<IDevice>, IDisposable
    {
        private readonly DisposeHandler iDisposeHandler;
        private readonly ITopologyNetwork iNetwork;
        private readonly WatchableOrdered<IProxySender> iWatchableSenders;
        private IWatchableUnordered<IDevice> iSenders;
        /// <summary>
        /// Contains only devices whose proxy creation callback has run. This map is what
        /// UnorderedRemove and Dispose use to find proxies to release.
        /// </summary>
        private readonly Dictionary<IDevice, IProxySender> iSenderLookup;
        private bool iDisposed;

        /// <summary>
        /// Holds one token per device whose proxy creation is still pending. The token is handed to
        /// aItem.Create.
        /// </summary>
        private readonly CancellationTokenTracker<IDevice> cancellationTokenTracker;

        public SendersList(ITopologyNetwork aNetwork)
        {
            iDisposeHandler = new DisposeHandler();

            iNetwork = aNetwork;
            iDisposed = false;
            iWatchableSenders = new WatchableOrdered<IProxySender>(aNetwork);
            iSenderLookup = new Dictionary<IDevice, IProxySender>();
            cancellationTokenTracker = new CancellationTokenTracker<IDevice>();

            // Subscription is scheduled on the network and guarded by the dispose handler. If
            // Dispose comes first, iSenders stays null, which Dispose checks.
            iNetwork.Schedule(
                () =>
                {
                    iDisposeHandler.WhenNotDisposed(
                        () =>
                        {
                            // Device additions and removals from this collection arrive through
                            // the Unordered* methods below.
                            iSenders = aNetwork.Create<IProxySender>();
                            iSenders.AddWatcher(this);
                        });
                });
        }

        /// <summary>
        /// The dispose handler and pending-creation tokens are disposed before the network-thread
        /// teardown detaches the watcher and disposes every created proxy and the list.
        /// </summary>
        public void Dispose()
        {
            iDisposeHandler.Dispose();
            cancellationTokenTracker.Dispose();

            iNetwork.Execute(
                () =>
                {
                    if (iSenders != null)
                    {
                        iSenders.RemoveWatcher(this);
                    }

                    foreach (var kvp in iSenderLookup)
                    {
                        kvp.Value.Dispose();
                    }

                    iWatchableSenders.Dispose();
                });

            iDisposed = true;
        }

        public IWatchableOrdered<IProxySender> Senders
        {
            get
            {
                using (iDisposeHandler.Lock())
                {
                    return iWatchableSenders;
                }
            }
        }

        #region IUnorderedWatcher implementation
        public void UnorderedOpen()
        {
            // not used
        }

        public void UnorderedInitialised()
        {
            // not used
        }

        public void UnorderedClose()
        {
            // not used
        }

        public void UnorderedAdd(IDevice aItem)
        {
            // The token is registered before Create. The callback asserts it can remove that
            // token, so it expects to run at most once per device and only while the creation is
            // still pending.
            var token = cancellationTokenTracker.Register(aItem);

            aItem.Create<IProxySender>(
                sender =>
                {
                    Do.Assert(!iDisposed, "disposed in callback");
                    Do.Assert(cancellationTokenTracker.TryRemove(aItem, silent: false), "cancellationTokenTracker tryremove failed in callback");

                    // The index counts existing senders whose name is not greater than the new
                    // one. For example, with names A, C, D and a new sender B, A gives index 1,
                    // then C stops the loop, so B goes at 1. Equal names go after existing ones.
                    int insertIndex = 0;
                    foreach (var s in iWatchableSenders.Values)
                    {
                        if (sender.Metadata.Value.Name.CompareTo(s.Metadata.Value.Name) < 0)
                        {
                            break;
                        }
                        insertIndex++;
                    }
                    iSenderLookup.Add(aItem, sender);
                    iWatchableSenders.Add(sender, (uint)insertIndex);
                },
                token);
        }

        public void UnorderedRemove(IDevice aItem)
        {
            // Cancels a pending creation. It is silent because the device's token is already gone
            // once its callback has run.
            iDisposeHandler.WhenNotDisposed(() => cancellationTokenTracker.TryRemove(aItem, silent: true));

            IProxySender sender;
            // A device whose proxy never arrived has no entry here, so nothing further is done for
            // it.
            if (iSenderLookup.TryGetValue(aItem, out sender))
            {
                iSenderLookup.Remove(aItem);
                iWatchableSenders.Remove(sender);
                sender.Dispose();
            }
        }
        #endregion
    }

    /// <summary>
    /// Rooms are shown or hidden by watching each room's groups, and shown rooms are kept in name
    /// order in roomsFiltered.
    /// </summary>
    internal class HiddenRoomsFilter : IDisposable, IOrderedWatcher<IStandardRoom>
    {
        private class GroupsWatcher : IDisposable, IWatcher<IEnumerable<ITopologyGroup>>
        {
            private readonly IStandardRoom room;
            private readonly Action<IStandardRoom> hide;
            private readonly Action<IStandardRoom> show;
            private readonly ohLog.ILog log;
            private readonly bool logFilteringActions;

            public GroupsWatcher(IStandardRoom room, Action<IStandardRoom> show, Action<IStandardRoom> hide, ohLog.ILog log, bool logFilteringActions)
            {
                this.room = room;
                this.show = show;
                this.hide = hide;
                this.log = log;
                this.logFilteringActions = logFilteringActions;

                room.Groups.AddWatcher(this);
            }

            /// <summary>
            /// Hides only when there is exactly one group and it carries "ZoneReceiver". Zero
            /// groups, or two zone-receiver groups, leave the room shown.
            /// </summary>
            private bool ShouldHide(IEnumerable<ITopologyGroup> groups)
            {
                if (groups.Count() == 1)
                {
                    return groups.All(g => g.Attributes.Contains("ZoneReceiver"));
                }
                return false;
            }

            /// <summary>
            /// A room hidden at open is simply never added. Only its log line is written.
            /// </summary>
            public void ItemOpen(string aId, IEnumerable<ITopologyGroup> aValue)
            {
                if (!ShouldHide(aValue))
                {
                    if (logFilteringActions)
                    {
                        log.Write("ItemUpdate: adding " + room.Name + " as it's not a static zone output");
                    }
                    show(room);
                }
                else
                {
                    if (logFilteringActions)
                    {
                        log.Write("ItemOpen: removing " + room.Name + " as it's a static zone output");
                    }
                }
            }

            public void ItemUpdate(string aId, IEnumerable<ITopologyGroup> aValue, IEnumerable<ITopologyGroup> aPrevious)
            {
                // Acts only when the hidden state flips. This keeps AddRoom's not-already-present
                // assertion holding for rooms that stay shown.
                if (ShouldHide(aPrevious) != ShouldHide(aValue))
                {
                    if (ShouldHide(aPrevious))
                    {
                        if (logFilteringActions)
                        {
                            log.Write("ItemUpdate: adding " + room.Name + " as it's not a static zone output");
                        }
                        show(room);
                    }
                    else
                    {
                        if (logFilteringActions)
                        {
                            log?.Write("ItemUpdate: removing " + room.Name + " as it's a static zone output");
                        }
                        hide(room);
                    }
                }
            }

            /// <summary>
            /// Nothing happens here; the room leaves the filtered list through OrderedRemove.
            /// </summary>
            public void ItemClose(string aId, IEnumerable<ITopologyGroup> aValue)
            {
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    room.Groups.RemoveWatcher(this);
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private readonly IWatchableOrdered<IStandardRoom> rooms;
        private readonly WatchableOrdered<IStandardRoom> roomsFiltered;
        private readonly IDictionary<IStandardRoom, GroupsWatcher> groupsWatchers;
        private readonly ohLog.ILog log;
        private readonly bool logFilteringActions;
        public HiddenRoomsFilter(IWatchableOrdered<IStandardRoom> rooms, WatchableOrdered<IStandardRoom> roomsFiltered, ohLog.ILog log, bool logFilteringActions)
        {
            this.rooms = rooms;
            this.roomsFiltered = roomsFiltered;
            groupsWatchers = new Dictionary<IStandardRoom, GroupsWatcher>();
            this.log = log.With(nameof(HiddenRoomsFilter), nameof(HiddenRoomsFilter));
            this.logFilteringActions = logFilteringActions;
            // Subscribing comes last, so the dictionary and log are set before any OrderedAdd
            // arrives.
            this.rooms.AddWatcher(this);
        }

        public void OrderedOpen()
        {
        }

        public void OrderedInitialised()
        {
        }

        public void OrderedAdd(IStandardRoom aItem, uint aIndex)
        {
            // The constructor takes show before hide, so AddRoom is passed as show and RemoveRoom
            // as hide.
            GroupsWatcher watcher = new GroupsWatcher(aItem, room => AddRoom(room), room => RemoveRoom(room), log, logFilteringActions);
            groupsWatchers.Add(aItem, watcher);
        }

        /// <summary>
        /// Moves are ignored because roomsFiltered is ordered by name, not by source position.
        /// </summary>
        public void OrderedMove(IStandardRoom aItem, uint aFrom, uint aTo)
        {
        }

        public void OrderedRemove(IStandardRoom aItem, uint aIndex)
        {
            // The watcher is disposed first so it sends no further show or hide for this room. The
            // room is then dropped from the filtered list.
            groupsWatchers[aItem].Dispose();
            groupsWatchers.Remove(aItem);
            RemoveRoom(aItem);
        }

        public void OrderedClose()
        {
        }

        private void AddRoom(IStandardRoom room)
        {
            Do.Assert(!roomsFiltered.Values.Contains(room), "HiddenRoomsFilter.AddRoom: room already in values");
            roomsFiltered.Add(room, GetInsertIndex(room, roomsFiltered.Values));
        }

        private void RemoveRoom(IStandardRoom room)
        {
            // The room is checked first because hidden rooms were never added.
            if (roomsFiltered.Values.Contains(room))
            {
                roomsFiltered.Remove(room);
            }
        }

        /// <summary>
        /// Returns the position after every room whose name is not greater. For example, inserting
        /// Hall into Attic, Kitchen gives 1.
        /// </summary>
        private uint GetInsertIndex(IStandardRoom aRoom, IEnumerable<IStandardRoom> aList)
        {
            int insertIndex = 0;
            foreach (IStandardRoom r in aList)
            {
                if (aRoom.Name.CompareTo(r.Name) < 0)
                {
                    break;
                }
                insertIndex++;
            }
            return (uint)insertIndex;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                rooms.RemoveWatcher(this);
                // Expects every room to have been removed through OrderedRemove before disposal.
                Do.Assert(roomsFiltered.Values.Count() == 0, "HiddenRoomsFilter.Dispose: rooms count != 0");
                Do.Assert(groupsWatchers.Values.Count == 0, "HiddenRoomsFilter.Dispose: watchers count != 0");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
