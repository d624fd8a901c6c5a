/*
 * Keeps a live list of the other rooms whose zone receiver is enabled, sorted by name, leaving out
 * the given room. On each notification from the room collection, it clears the list, disposes the
 * per-room receiver watchers and creates new ones. Each receiver watcher then inserts its room in
 * name order when the receiver is enabled and removes it when disabled. Dispose tears down the
 * collection watcher and every receiver watcher before the base cleanup.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;
using System.Linq;
using System.Reactive.Linq;

namespace Kazoo.Core
{
    public class ZoneList : WatchableOrdered<IStandardRoom>
    {
        readonly IStandardRoom iRoom;
        readonly IWatchableOrdered<IStandardRoom> iRooms;
        readonly IDisposable iWatcher;
        List<IDisposable> iZoneReceiverWatchers;
        bool disposed;


        public ZoneList(IWatchableThread aThread, IStandardRoom aRoom, IWatchableOrdered<IStandardRoom> aRooms)
            : base(aThread)
        {
            iRoom = aRoom;
            iRooms = aRooms;


            iZoneReceiverWatchers = new List<IDisposable>();
            iWatcher = iRooms.CreateWatcher(l =>
            {
                // The list is rebuilt from scratch on every collection change; a room reappears
                // only when its new receiver watcher reports enabled.
                Clear();

                foreach (var iZoneReceiverWatcher in iZoneReceiverWatchers)
                {
                    iZoneReceiverWatcher.Dispose();
                }

                iZoneReceiverWatchers.Clear();

                foreach (var r in l)
                {
                    // Reference comparison, so the room this list belongs to is never listed.
                    if (r != iRoom)
                    {
                        iZoneReceiverWatchers.Add(r.ZoneReceiver.CreateWatcher(zr =>
                        {
                            if (zr.Enabled)
                            {
                                // The Contains checks stop duplicate adds, or removal of an absent
                                // room, when a receiver notifies repeatedly with the same state.
                                if (!Values.Contains(r))
                                {
                                    AddRoom(r);
                                }
                            }
                            else
                            {
                                if (Values.Contains(r))
                                {
                                    RemoveRoom(r);
                                }
                            }

                        }));
                    }
                }
            });
        }

        public override void Dispose()
        {
            if (!disposed)
            {
                disposed = true;

                iWatcher.Dispose();

                foreach (var iZoneReceiverWatcher in iZoneReceiverWatchers)
                {
                    iZoneReceiverWatcher.Dispose();
                }

                iZoneReceiverWatchers.Clear();

                base.Dispose();
            }
        }


        void AddRoom(IStandardRoom aRoom)
        {
            // Finds the insertion index by counting rooms until the first name that sorts after
            // the new one. Example: with Bath and Kitchen listed, Den passes Bath (pos 1) and
            // stops at Kitchen, so it goes at index 1. An equal name goes after the existing one.
            uint pos = 0;
            foreach(var r in this.Values)
            {
                if(aRoom.Name.CompareTo(r.Name) < 0)
                {
                    break;
                }

                pos += 1;
            }

            Add(aRoom, pos);
        }

        void RemoveRoom(IStandardRoom aRoom)
        {
            Remove(aRoom);
        }

    }
}
