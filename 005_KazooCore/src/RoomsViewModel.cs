/*
 * Mirrors the house's ordered room list into an observable collection of RoomItem wrappers for a
 * room picker. The view model registers itself as an ordered watcher through the watchable thread.
 * Its add, move and remove callbacks keep the collection in the same order as the source and
 * update RoomCount and IsEmpty. Picking a room stores it, publishes a MessageRoomSet message and
 * closes the view; other commands refresh the model, put every listed room into standby, or close.
 * Disposal removes the watcher, then unsubscribes and disposes each wrapper.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;

using CyreTro.Os.App;

using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class RoomsViewModel : SuspendableMvxViewModel, IOrderedWatcher<IStandardRoom>, IDisposable
    {
        private readonly IModel iModel;
        private IStandardRoom iRoom;        
        /// <summary>
        /// This keeps its default false until the first add or remove recalculates it, even though
        /// the list starts empty.
        /// </summary>
        private bool isEmpty;
        private bool disposed = false;

        private ObservableCollection<RoomItem> observableRooms;

        public RoomsViewModel(IModel aModel)
        {
            iModel = aModel;

            observableRooms = new ObservableCollection<RoomItem>();

            // Registration with the room list goes through the watchable thread, the same thread
            // Dispose uses to remove the watcher.
            iModel.WatchableThread.Schedule(() =>
            {
                iModel.House.Rooms.AddWatcher(this);
            });

            // refresh data
            iModel.Refresh();
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;

                // Run on watchable thread
                iModel.WatchableThread.Execute(() =>
                {
                    iModel.House.Rooms.RemoveWatcher(this);
                });

                // Each wrapper is unsubscribed before it is disposed, so its change handler no
                // longer reaches this view model; the collection is then dropped.
                if (observableRooms != null)
                {
                    foreach (RoomItem room in observableRooms)
                    {
                        room.PropertyChanged -= WhenRoomItemChanges;
                        room.Dispose();
                    }

                    observableRooms = null;
                }
            }
        }

        #endregion IDisposable

        public IStandardRoom Room
        {
            get { return iRoom; }
        }

        public int RoomCount
        {
            get { return observableRooms.Count; }
        }

        public System.Collections.Generic.IEnumerable<RoomItem> Rooms
        {
            get { return observableRooms; }
        }

        public bool IsEmpty
        {
            get { return isEmpty; }
            private set { SetProperty(ref isEmpty, value); }
        }

        public ICommand CommandRefresh
        {
            get
            {
                return new MvxCommand(() =>
                {
                    iModel.Refresh();
                    iModel.Track("RoomsAction", new System.Collections.Generic.Dictionary<string, string> { { "Action", "Refresh" } });
                });
            }
        }

        public ICommand CommandClose
        {
            get
            {
                return new MvxCommand(() =>
                {
                    Close(this);
                });
            }
        }

        public ICommand CommandSet
        {
            get
            {
                return new MvxCommand<RoomItem>((r) =>
                {                    
                    // A null parameter is ignored, so the selection and the view stay unchanged.
                    if (r == null)
                        return;

                    UpdateRoom(r);
                    iModel.Track("RoomsAction", new System.Collections.Generic.Dictionary<string, string> { { "Action", "Set" } });
                });
            }
        }

        public ICommand CommandStandbyAll
        {
            get
            {
                return new MvxCommand(() =>
                {
                    // This acts only on the wrappers currently listed, so rooms the watcher has
                    // not yet added are not put into standby.
                    foreach (var room in observableRooms)
                    {
                        room.Room.SetStandby(true);
                    }

                    iModel.Track("RoomsAction", new System.Collections.Generic.Dictionary<string, string> { { "Action", "StandbyAll" } });
                });
            }
        }

        #region IOrderedWatcher<IStandardRoom>

        public void OrderedOpen()
        { }

        public void OrderedInitialised()
        { }

        public void OrderedAdd(IStandardRoom aItem, uint aIndex)
        {
            var roomItem = new RoomItem(iModel, aItem);

            roomItem.PropertyChanged += WhenRoomItemChanges;

            // The source index is used directly as the position. For example, an add at index 0
            // into a list of two rooms puts the new wrapper first, RoomCount becomes 3 and IsEmpty
            // is false.
            observableRooms.Insert((int)aIndex, roomItem);
            RaisePropertyChanged("RoomCount");

            IsEmpty = RoomCount == 0;
        }

        public void OrderedMove(IStandardRoom aItem, uint aFrom, uint aTo)
        {
            observableRooms.Move((int)aFrom, (int)aTo);
        }

        public void OrderedRemove(IStandardRoom aItem, uint aIndex)
        {
            // The wrapper is read before RemoveAt so it can still be unsubscribed and disposed
            // after it leaves the collection.
            var roomItem = observableRooms[(int)aIndex];

            observableRooms.RemoveAt((int)aIndex);

            roomItem.PropertyChanged -= WhenRoomItemChanges;
            roomItem.Dispose();

            RaisePropertyChanged("RoomCount");

            IsEmpty = RoomCount == 0;
        }

        public void OrderedClose()
        { }

        #endregion IOrderedWatcher<IStandardRoom>

        private void WhenRoomItemChanges(object sender, PropertyChangedEventArgs e)
        {
            var roomItem = (sender as RoomItem);
            var roomIndex = observableRooms.IndexOf(roomItem);
            // Assigning the same wrapper back at its index makes the ObservableCollection raise a
            // replace notification, so bound lists redraw that item whenever any of its properties
            // change.
            observableRooms[roomIndex] = roomItem;
        }

        private void UpdateRoom(RoomItem aRoom)
        {
            // update the item
            iRoom = aRoom.Room;

            // raise property
            RaisePropertyChanged(() => Room);

            // publish the selected room
            var messenger = Mvx.Resolve<IMvxMessenger>();
            // Other view models learn of the choice through the messenger, while the Room
            // notification above serves direct bindings.
            messenger.Publish(new MessageRoomSet(this, aRoom.Room));

            // close
            Close(this);
        }        
    }
}
