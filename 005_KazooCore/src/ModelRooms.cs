/*
 * Tracks which room the app is controlling and publishes it as a watchable IModelRoom. The
 * selection follows the house's room list, the room name saved in AppSettings, and messenger
 * messages that set a room directly or request one by name; all of these are handled on the
 * watchable thread. Selecting a room joins it, after unjoining the previous one, and builds an
 * external room watcher whose Enabled state creates or tears down a snapshot pipeline for source
 * presets. When the selected room leaves the list but is still available, the room feeding it
 * through zone sender links is selected instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core.Adapters;
using ohLog;
using MvvmCross.Plugins.Messenger;
using MvvmCross.Platform;

namespace Kazoo.Core
{
    class ModelRooms : IDisposable
    {
        /// <summary>
        /// Caches the latest RoomsAvailable set so UpdateRooms can ask whether a room missing from
        /// Rooms is still reachable. Each notification replaces the whole cache; the name lookup
        /// compares with ==, so it is case-sensitive.
        /// </summary>
        class RoomsAvailable : IDisposable
        {
            readonly IDisposable iWatcher;
            IEnumerable<IStandardRoom> iRooms;
            public RoomsAvailable(IStandardHouse aHouse)
            {
                iWatcher = aHouse.RoomsAvailable.CreateWatcher(rooms =>
                {
                    iRooms = rooms;
                });
            }

            public void Dispose()
            {
                iWatcher.Dispose();
                iRooms = null;
            }

            public bool IsAvailable(string aName)
            {
                foreach (IStandardRoom room in iRooms)
                {
                    if (room.Name == aName)
                    {
                        return true;
                    }
                }
                return false;
            }

            public bool IsAvailable(IStandardRoom aRoom)
            {
                return iRooms.Contains(aRoom);
            }
        }

        readonly Watchable<IModelRoom> iRoom;
        readonly MvxSubscriptionToken iMessageTokenRoom;
        readonly MvxSubscriptionToken iMessageTokenRoomName;
        readonly IDisposable iRoomsWatcher;
        AppSettings iSettings;
        IStandardHouse iHouse;
        IWatchableThread iThread;
        ILog iLog;
        RoomsAvailable iRoomsAvailable;
        /// <summary>
        /// True while a non-null room is selected; DisposeExistingRoomWatchers and
        /// DisposeExistingRoom clear it.
        /// </summary>
        bool iRoomSelected;

        public ModelRooms(IWatchableThread aThread, IStandardHouse aHouse, ILog aLog, AppSettings aSettings)
        {
            iThread = aThread;
            iHouse = aHouse;
            iSettings = aSettings;

            iLog = aLog;
            iRoomsAvailable = new RoomsAvailable(aHouse);
            iRoom = new Watchable<IModelRoom>(iThread, "room", new ModelRoom());
            iRoomsWatcher = iHouse.Rooms.CreateWatcher(UpdateRooms);
            IMvxMessenger messenger = Mvx.Resolve<IMvxMessenger>();
            // Messenger messages arrive on the main thread and are rescheduled onto the watchable
            // thread.
            iMessageTokenRoom = messenger.SubscribeOnMainThread<MessageRoomSet>((m) => { iThread.Schedule(() => UpdateRoom(m.Room)); });
            iMessageTokenRoomName = messenger.SubscribeOnMainThread<MessageRequestRoomName>((m) => 
            {
                iThread.Schedule(() =>
                {
                    // If no current room has the requested name, only the name is saved, so a
                    // later UpdateRooms call selects that room once it appears.
                    var r = iHouse.Rooms.Values.SingleOrDefault(x => x.Name == m.Room);
                    if (r != null)
                        UpdateRoom(r);
                    else
                        iSettings.Room = m.Room;
                });
            });
        }

        public void Dispose()
        {
            // Teardown runs on the watchable thread. DisposeExistingRoom publishes an empty
            // ModelRoom before iRoom itself is disposed.
            iThread.Execute(() =>
            {
                DisposeExistingRoom();
                iMessageTokenRoom.Dispose();
                iMessageTokenRoomName.Dispose();
                iRoomsWatcher.Dispose();
                iRoom.Dispose();
            });
        }

        public IWatchable<IModelRoom> Room
        {
            get
            {
                return iRoom;
            }
        }

        /// <summary>
        /// For a selected room that is still listed and matches the saved name, nothing changes. If
        /// the room is gone from Rooms but still available, its sender room is selected; if it is
        /// not available either, the selection is cleared. Otherwise the first room matching the
        /// saved name is selected, or the first room when no name is saved. For example, with the
        /// saved name Kitchen and rooms Lounge and Kitchen, Kitchen is chosen; with no saved name,
        /// Lounge is chosen.
        /// </summary>
        void UpdateRooms(IEnumerable<IStandardRoom> aRooms)
        {
            if(iRoomSelected)
            {
                if(!aRooms.Contains(iRoom.Value.Room))
                {
                    if(iRoomsAvailable.IsAvailable(iRoom.Value.Room))
                    {
                        // UpdateRoom overwrites the saved name with the sender room's name.
                        // Restoring it keeps the original preference, so a later update can return
                        // to that room when it reappears.
                        var cachedRoomName = iSettings.Room;
                        UpdateRoom(FindSenderRoom(iRoom.Value.Room, iRoom.Value.Room));
                        iSettings.Room = cachedRoomName;
                        return;
                    }
                    // Clearing publishes an empty model but leaves the saved name untouched.
                    UpdateRoom(null);
                    return;
                }
                else
                {
                    // A listed room whose name differs from the saved one falls through to the
                    // loop below, so a pending name request can take effect.
                    if(iRoom.Value.Room.Name == iSettings.Room)
                    {
                        // no need to change rooms
                        return;
                    }
                }
            }

            foreach(IStandardRoom room in aRooms)
            {
                if(String.IsNullOrEmpty(iSettings.Room) || room.Name == iSettings.Room)
                {
                    UpdateRoom(room);
                    return;
                }
            }
        }

        /// <summary>
        /// Follows ZoneReceiver to ZoneSender links until a room has no sender, or until the next
        /// sender is the root room. For example, if A receives from B and B receives from C, which
        /// has no sender, the result is C.
        /// </summary>
        IStandardRoom FindSenderRoom(IStandardRoom aRootRoom, IStandardRoom aRoom)
        {
            var zoneSender = aRoom.ZoneReceiver.Value.ZoneSender;
            if(zoneSender != null && zoneSender.Room != aRootRoom)
            {
                return FindSenderRoom(aRootRoom, zoneSender.Room);
            }
            return aRoom;
        }

        /// <summary>
        /// Existing watchers are torn down first. DisposeExistingRoom is passed to both Unjoin and
        /// Join. iRoomSelected is set last because DisposeExistingRoomWatchers clears it.
        /// </summary>
        void UpdateRoom(IStandardRoom aRoom)
        {
            DisposeExistingRoomWatchers();

            if (aRoom != null)
            {
                if (iRoom.Value.Room != null)
                {
                    iRoom.Value.Room.Unjoin(DisposeExistingRoom);
                }
                aRoom.Join(DisposeExistingRoom);

                iRoomWatcherExternal = new StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv(aRoom, iLog);

                // Each Enabled change first disposes the previous snapshot watcher, adapter and
                // reader, then rebuilds them only when enabled, so at most one pipeline exists per
                // selected room.
                iEnabledExternalWatcher = iRoomWatcherExternal.Enabled.CreateWatcher(enabled => 
                {
                    if (iSnapshotWatcherExternal != null)
                    {
                        iSnapshotWatcherExternal.Dispose();
                        iSnapshotWatcherExternal = null;
                    }
                    snapshotAdapter?.Dispose();
                    snapshotAdapter = null;
                    if (iSnapshotReader != null)
                    {
                        iSnapshotReader.Dispose();
                        iSnapshotReader = null;
                    }

                    if(enabled)
                    {
                        // The reader is created with kReaderItemsCount (100), and read failures
                        // are logged.
                        iSnapshotReader = new SnapshotReader<IMediaPreset>
                            (iThread, iLog, kReaderItemsCount, UpdateSnapshot, () =>
                        {
                            Do.Assert(false);
                            return null;
                        }, (ex) =>
                        {
                            iLog.Write("Failed to read from DS Snapshot", ex);
                        });

                        snapshotAdapter = new SourcePresetsSnapshotAdapter(iThread, iRoomWatcherExternal.Configured);
                        // The adapter's snapshot of the configured sources feeds the reader.
                        iSnapshotWatcherExternal = snapshotAdapter.Snapshot.CreateWatcher(iSnapshotReader.UpdateSnapshot);
                    }
                });

                iSettings.Room = aRoom.Name;
            }

            iRoom.Update(new ModelRoom(aRoom));
            iRoomSelected = aRoom != null;
        }

        /// <summary>
        /// Disposes the reader, snapshot watcher and adapter before the Enabled watcher and the
        /// external room watcher they depend on. The null checks make repeated calls harmless.
        /// </summary>
        void DisposeExistingRoomWatchers()
        {
            if (iSnapshotReader != null)
            {
                iSnapshotReader.Dispose();
                iSnapshotReader = null;
            }
            if (iSnapshotWatcherExternal != null)
            {
                iSnapshotWatcherExternal.Dispose();
                iSnapshotWatcherExternal = null;
            }

            snapshotAdapter?.Dispose();
            snapshotAdapter = null;

            if (iEnabledExternalWatcher != null)
            {
                iEnabledExternalWatcher.Dispose();
                iEnabledExternalWatcher = null;
            }
            if (iRoomWatcherExternal != null)
            {
                iRoomWatcherExternal.Dispose();
                iRoomWatcherExternal = null;
            }
            iRoomSelected = false;
        }

        StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv iRoomWatcherExternal;
        IDisposable iEnabledExternalWatcher;
        IDisposable iSnapshotWatcherExternal;
        SourcePresetsSnapshotAdapter snapshotAdapter;
        ISnapshotReader<IMediaPreset> iSnapshotReader;
        const uint kReaderItemsCount = 100;

        void UpdateSnapshot(VirtualSnapshot<IMediaPreset> aMediaPresets, IEnumerable<uint> aAlphaMap)
        {
        }

        /// <summary>
        /// Passed to Join and Unjoin, and also called from Dispose. Clears all room watchers and
        /// publishes a model with no room, without touching the saved room name.
        /// </summary>
        void DisposeExistingRoom()
        {
            DisposeExistingRoomWatchers();

            iRoom.Update(new ModelRoom(null));
            iRoomSelected = false;
        }
    }
}
