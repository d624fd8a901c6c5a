/*
 * RoomItemInGroup reports whether a room is currently among the listeners of a sender room's zone,
 * and whether it is on standby, through INotifyPropertyChanged. A watcher on the sender's zone
 * sender rebuilds an inner watcher on that sender's listener list each time the sender changes.
 * InGroup is recomputed from every list it delivers. Dispose releases the inner watcher, the
 * sender and standby watchers, and the info watcher and controller.
 */
using System;
using System.ComponentModel;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    // Type representing a room in the "Add to group" page of an existing group
    public class RoomItemInGroup : IDisposable, INotifyPropertyChanged
    {
        private readonly IStandardRoomInfo iInfo;
        private readonly RoomInfo iInfoWatcher;
        private readonly IDisposable iSenderWatcher;
        private readonly IDisposable iStandbyWatcher;
        private IDisposable iListenersWatcher;
        private bool inGroup;
        private bool disposed = false;

        public RoomItemInGroup(IStandardRoom aSenderRoom, IStandardRoom aRoom)
        {
            Room = aRoom;
            iSenderWatcher = aSenderRoom.ZoneSender.CreateWatcher(s =>
            {
                // The watcher on the previous sender's listeners is disposed first, so its lists
                // can no longer change InGroup.
                if (iListenersWatcher != null)
                {
                    iListenersWatcher.Dispose();
                    iListenersWatcher = null;
                }

                if (s == null)
                {
                    // No zone sender, so there are no listeners and the room is not in the group.
                    inGroup = false;
                    RaisePropertyChanged("InGroup");
                    return;
                }

                iListenersWatcher = s.Listeners.CreateWatcher(rooms =>
                {
                    // InGroup is reset, then set by reference comparison with each listed room. An
                    // empty list leaves it false.
                    inGroup = false;
                    foreach (var room in rooms)
                    {
                        inGroup |= (room == aRoom);
                    }
                    RaisePropertyChanged("InGroup");
                });
            });
            iStandbyWatcher = aRoom.Standby.CreateWatcher(standby =>
            {
                IsStandby = standby == EStandby.On;
                // IsStandby is an auto-property without notification, so the change is raised
                // here.
                RaisePropertyChanged("IsStandby");
            });

            iInfo = aRoom.CreateInfoController();
            // All four RoomInfo callbacks only raise RoomInfo, since this type exposes no separate
            // Channel or Metadata properties.
            iInfoWatcher = new RoomInfo(iInfo, () => {
                RaisePropertyChanged("RoomInfo");
            }, () => {
                RaisePropertyChanged("RoomInfo");
            }, () => {
                RaisePropertyChanged("RoomInfo");
            }, () => {
                RaisePropertyChanged("RoomInfo");
            });
        }

        public void Dispose()
        {
            disposed = true;

            // The listener watcher can be null when the sender had no zone sender, hence the
            // check.
            if (iListenersWatcher != null)
            {
                iListenersWatcher.Dispose();
                iListenersWatcher = null;
            }
            iSenderWatcher.Dispose();
            iStandbyWatcher.Dispose();
            iInfoWatcher.Dispose();
            iInfo.Dispose();
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public IStandardRoom Room { get; private set; }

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

        // Properties
        public bool InGroup
        {
            get { return inGroup; }
        }

        public bool IsStandby { get; private set; }

        // Methods
        private void RaisePropertyChanged(string aPropertyName)
        {
            // Raises nothing when there are no subscribers.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(aPropertyName));
            }
        }
    }
}
