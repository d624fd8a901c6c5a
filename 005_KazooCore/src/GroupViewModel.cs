/*
 * Tracks one room of the house by name and exposes, for binding, its now-playing info, the rooms
 * it can be grouped with, whether it has a sender, and its standby state. Init installs a watcher
 * on the house's room list. When the named room first appears or is replaced by another instance,
 * the per-room watchers are torn down and rebuilt in AddWatchers. When the room leaves, they are
 * torn down and the room items are emptied. The per-room watchers write into fields and raise
 * property-changed notifications. The commands group or ungroup rooms relative to the current
 * room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class GroupViewModel : SuspendableMvxViewModel, IDisposable
    {
        readonly IModel iModel;
        /// <summary>
        /// One item per room offered by the current zone list, created on the model's watchable
        /// thread; every item is disposed before the list is cleared or rebuilt.
        /// </summary>
        readonly TrulyObservableCollection<RoomItemInGroup> iRooms;

        /// <summary>
        /// Watcher over the house's room list, created by Init and released only by Dispose.
        /// </summary>
        IDisposable iWatcher;
        /// <summary>
        /// The fields from here to iStandbyWatcher are set together in AddWatchers and released
        /// together in DisposeWatchers, so they are null while no room is matched.
        /// </summary>
        IStandardRoomInfo iInfo;
        IRoomInfo iInfoWatcher;
        ZoneList iZoneList;
        IDisposable iZoneListWatcher;
        IStandardRoom iRoom;
        IDisposable iListenersWatcher;
        IDisposable iSenderWatcher;
        IDisposable iStandbyWatcher;
        bool iSenderUnavailable;

        /// <summary>
        /// Guard so that a second Dispose call does nothing.
        /// </summary>
        bool disposed;

        public GroupViewModel(IModel aModel)
        {
            iModel = aModel;
            iRooms = new TrulyObservableCollection<RoomItemInGroup>(aModel.WatchableThread);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the room-list watcher first, then the per-room watchers, then each room item,
        /// and only then the collection that held them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                iWatcher.Dispose();
                DisposeWatchers();
                ClearRoomViewModels();
                iRooms.Dispose();
            }
        }

        /// <summary>
        /// The callback receives the current rooms and takes the first whose Name equals aRoomName,
        /// then handles three cases: the room is gone, it is the same instance, or it is new.
        /// </summary>
        public void Init(string aRoomName)
        {
            iWatcher = iModel.House.Rooms.CreateWatcher(rooms =>
            {
                var newRoom = rooms.FirstOrDefault(room => room.Name == aRoomName);
                // No match: reset everything so bindings see a null Room and an empty Rooms list.
                if (newRoom == null)
                {
                    // room has left
                    DisposeWatchers();
                    ClearRoomViewModels();
                    iRoom = null;
                    RaisePropertyChanged(() => Room);
                    return;
                }

                // Same instance by reference: room-list updates that do not replace this room
                // leave its watchers and room items untouched.
                if (newRoom == iRoom)
                    return;

                // Old watchers must go before new ones are added, or the previous room's callbacks
                // would keep writing into the shared fields.
                DisposeWatchers();
                AddWatchers(newRoom);

                iRoom = newRoom;
                RaisePropertyChanged(() => Room);
                RaisePropertyChanged(() => AreAllRoomsGrouped);
            });
        }

        /// <summary>
        /// The setter raises a notification on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool SenderUnavailable
        {
            get
            {
                return iSenderUnavailable;
            }

            private set
            {
                iSenderUnavailable = value;
                RaisePropertyChanged(() => SenderUnavailable);
            }
        }

        /// <summary>
        /// Written only by the standby watcher callback, which raises the notification itself.
        /// </summary>
        public bool IsStandby
        {
            get;
            private set;
        }
        
        public IStandardRoom Room
        {
            get
            {
                return iRoom;
            }
        }

        public IList<RoomItemInGroup> Rooms
        {
            get
            {
                return iRooms;
            }
        }

        /// <summary>
        /// This property and the next two return null while no room is being watched.
        /// </summary>
        public IInfoChannel Channel
        {
            get
            {
                if (iInfoWatcher != null)
                {
                    return iInfoWatcher.Channel;
                }
                return null;
            }
        }

        public IInfoMetadata Metadata
        {
            get
            {
                if (iInfoWatcher != null)
                {
                    return iInfoWatcher.Metadata;
                }
                return null;
            }
        }

        public IInfoMetatext Metatext
        {
            get
            {
                if (iInfoWatcher != null)
                {
                    return iInfoWatcher.Metatext;
                }
                return null;
            }
        }

        public IRoomInfo RoomInfo
        {
            get
            {
                if (iInfoWatcher != null)
                {
                    return iInfoWatcher;
                }
                return null;
            }
        }
        
        public bool AreAllRoomsGrouped 
        {
            get;
            private set;
        }

		/// <summary>
		/// Each get builds a new command. The sender check runs once per room, so with no sender
		/// and three listed rooms, nothing is grouped and three log lines are written.
		/// </summary>
		public ICommand CommandGroupAll
		{
			get
			{
				return new MvxCommand(() =>
				{
                    foreach (var r in Rooms)
					{
                        if (!SenderUnavailable) {
                            r.Room.GroupWith(iRoom);
                        } else {
                            iModel.Log.Write("Attempted to group all on with a room with no enabled sender");
                        }
					}
				});
			}
		}

		/// <summary>
		/// Ungrouping does not depend on the sender state.
		/// </summary>
		public ICommand CommandUnGroupAll
		{
			get
			{
				return new MvxCommand(() =>
				{
					foreach (var r in Rooms)
					{
                        r.Room.UnGroup();
					}
				});
			}
		}

        /// <summary>
        /// Toggles one room. A grouped room is ungrouped, and an ungrouped room joins the current
        /// room only when a sender is available.
        /// </summary>
        public ICommand CommandSet
        {
            get
            {
                return new MvxCommand<RoomItemInGroup>(r =>
                {
                    if (r.InGroup) {
                        r.Room.UnGroup();
                    } else {
                        if (!SenderUnavailable) {
                            r.Room.GroupWith(iRoom);
                        } else {
                            iModel.Log.Write("Attempted to group on a room with no enabled sender");
                        }
                    }
                });
            }
        }

        public ICommand CommandStandby
        {
            get
            {
                return new MvxCommand(() =>
                {
                    // The value is captured before SetStandby, so the tracked action names the
                    // requested transition; a room that was in standby reports StandbyOff.
                    var isStandby = IsStandby;
                    Room.SetStandby(!IsStandby);
                    iModel.Track(
                        "GroupAction",
                        new Dictionary<string, string>
                        {
                            {"Action", isStandby ? "StandbyOff" : "StandbyOn"}
                        });
                });
            }
        }

        /// <summary>
        /// Each field is null-checked, so this can run when nothing is set up. Resetting
        /// SenderUnavailable here raises its notification each time.
        /// </summary>
        void DisposeWatchers()
        {
            if (iInfoWatcher != null)
            {
                iInfoWatcher.Dispose();
                iInfoWatcher = null;
            }
            // The RoomInfo wrapper built on this controller is released first; the zone list
            // watcher likewise goes before its zone list.
            if (iInfo != null)
            {
                iInfo.Dispose();
                iInfo = null;
            }
            if (iZoneListWatcher != null)
            {
                iZoneListWatcher.Dispose();
                iZoneListWatcher = null;
            }
            if (iZoneList != null)
            {
                iZoneList.Dispose();
                iZoneList = null;
            }
            if (iListenersWatcher != null)
            {
                iListenersWatcher.Dispose();
                iListenersWatcher = null;
            }
            if (iSenderWatcher != null)
            {
                iSenderWatcher.Dispose();
                iSenderWatcher = null;
            }
            SenderUnavailable = false;
            if (iStandbyWatcher != null)
            {
                iStandbyWatcher.Dispose();
                iStandbyWatcher = null;
            }
        }

        /// <summary>
        /// Each of the first three RoomInfo callbacks raises its own property plus RoomInfo, so
        /// bindings on either see the change.
        /// </summary>
        void AddWatchers(IStandardRoom aNewRoomInstance)
        {
            iInfo = aNewRoomInstance.CreateInfoController();
            iInfoWatcher = new RoomInfo(iInfo, () => {
                RaisePropertyChanged(() => Channel);
                RaisePropertyChanged(() => RoomInfo);
            }, () => {
                RaisePropertyChanged(() => Metadata);
                RaisePropertyChanged(() => RoomInfo);
            }, () => {
                RaisePropertyChanged(() => Metatext);
                RaisePropertyChanged(() => RoomInfo);
            }, () => { });

            // The zone list combines this room with the house's available rooms; every update of
            // it rebuilds iRooms from scratch.
            iZoneList = new ZoneList(iModel.WatchableThread, aNewRoomInstance, iModel.House.RoomsAvailable);
			iZoneListWatcher = iZoneList.CreateWatcher(zones =>
			{
				ClearRoomViewModels();
				foreach (var roomInGroup in zones)
				{
                    iRooms.Add(new RoomItemInGroup(aNewRoomInstance, roomInGroup));
				}
			});

			// On every sender update, the previous listeners watcher is replaced.
			// SenderUnavailable becomes true exactly when the update carries no Sender.
			iSenderWatcher = aNewRoomInstance.ZoneSender.CreateWatcher(s =>
			{
				if (iListenersWatcher != null) {
					iListenersWatcher.Dispose();
					iListenersWatcher = null;
				}
                SenderUnavailable = s.Sender == null;
				iListenersWatcher = s.Listeners.CreateWatcher(line => {
                    
                });
			});

            iStandbyWatcher = aNewRoomInstance.Standby.CreateWatcher(standby =>
            {
                // Only On counts as standby; any other value reads as not in standby.
                IsStandby = standby == EStandby.On;
                RaisePropertyChanged(() => IsStandby);
            });
        }

        /// <summary>
        /// Items are disposed before Clear, because once removed from the collection they could no
        /// longer be reached to dispose.
        /// </summary>
        void ClearRoomViewModels()
        {
            foreach (var r in iRooms)
            {
                r.Dispose();
            }
            iRooms.Clear();
        }
    }
}
