/*
 * RoomItem is the view model for one room in the room list. It tracks whether that room is the
 * model's selected room, whether it is on standby, and which rooms listen to its zone sender.
 * ListenersWatcher turns the room's zone sender into a stream of listener lists, and each list
 * replaces the previous set of ListenerViewModel instances and refreshes ListenerCount, Name and
 * HasListeners. Every subscription, listener view model and info controller goes into one
 * CompositeDisposable, so one Dispose call releases them all. The commands open the group page and
 * switch standby for the room together with its listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    // Type representing a room in the room list that should be displayed as a real room
    public class RoomItem : MvxViewModel, IDisposable
    {
        /// <summary>
        /// View model for one room that listens to the parent room's zone. IsDisconnected is
        /// derived from three inputs: whether the zone receiver is static, the transport state and
        /// standby.
        /// </summary>
        public class ListenerViewModel : MvxViewModel, IDisposable
        {
            readonly IStandardRoom listener;
            readonly IStandardRoom parent;
            readonly CompositeDisposable disposable;
            readonly IStandardRoomController roomController;
            bool isStandby;
            private bool isDisconnected;

            public ListenerViewModel(IStandardRoom listener, IStandardRoom parent)
            {
                this.listener = listener;
                this.parent = parent;

                disposable = new CompositeDisposable();

                // These locals are captured by the closure below and updated by the subscriptions,
                // so each report recomputes IsDisconnected from the latest value of all three
                // inputs.
                string transportState = "";
                bool isStaticZone = false;

                var evaluateIsDisconnected = new Action(() =>
                {
                    // A listener counts as disconnected only when its zone is not static, its
                    // transport is Stopped and it is not on standby. For example, a speaker on
                    // standby whose transport is Stopped is not disconnected.
                    IsDisconnected = !isStaticZone
                        && transportState == "Stopped"
                        && !IsStandby;
                });

                disposable.Add(listener.ZoneReceiver.ToObservable().Subscribe(value =>
                {
                    isStaticZone = value.IsStatic;
                    evaluateIsDisconnected();
                }));

                disposable.Add(listener.Standby.ToObservable().Subscribe(value =>
                {
                    // IsStandby is assigned before the recompute because evaluateIsDisconnected
                    // reads the property rather than a local.
                    IsStandby = value == EStandby.On;
                    evaluateIsDisconnected();
                }));

                // This view model owns the controller. Adding it to the CompositeDisposable
                // disposes it together with the subscriptions.
                roomController = listener.CreateController();
                disposable.Add(roomController.TransportState.ToObservable().Subscribe(value =>
                {
                    transportState = value;
                    evaluateIsDisconnected();
                }));

                disposable.Add(roomController);
            }

            public bool IsStandby
            {
                get { return isStandby; }
                private set { SetProperty(ref isStandby, value); }
            }

            public bool IsDisconnected
            {
                get { return isDisconnected; }
                private set { SetProperty(ref isDisconnected, value); }
            }

            public IStandardRoom Room
            {
                get { return listener; }
            }

            public string Name
            {
                get
                {
                    return listener?.Name ?? string.Empty;
                }
            }

            public ICommand CommandUnGroup
            {
                get
                {
                    return new MvxCommand(() => {
                        listener.UnGroup();
                    });
                }
            }

            public ICommand CommandReconnect
            {
                get
                {
                    return new MvxCommand(() =>
                    {
                        // After disposal the command does nothing, so a stale bound command cannot
                        // regroup the listener.
                        if (!disposable.IsDisposed)
                        {
                            listener.GroupWith(parent);
                        }
                    });
                }
            }

            /// <summary>
            /// Does nothing once disposed or when the requested state equals IsStandby. IsStandby
            /// is not set here; it changes only when the listener's Standby watchable reports back.
            /// </summary>
            public void SetStandby(
                bool standby)
            {
                if (!disposable.IsDisposed && standby != IsStandby)
                {
                    var oldStandby = IsStandby;

                    // Reconnect to the zone if the speaker was on standby
                    listener.SetStandby(standby);
                    if (oldStandby)
                    {
                        listener.GroupWith(parent);
                    }
                }
            }

            public ICommand CommandStandby
            {
                get
                {
                    return new MvxCommand(() =>
                    {
                        SetStandby(!IsStandby);
                    });
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    disposable.Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Select maps each zone sender to its listener stream. A null sender or null Listeners
        /// becomes a single empty list. Switch drops the previous sender's stream, so only lists
        /// from the current sender reach the callback.
        /// </summary>
        internal class ListenersWatcher : IDisposable
        {
            private CompositeDisposable compositeDisposable;

            public ListenersWatcher(IWatchable<IZoneSender> zoneSender, Action<IEnumerable<IStandardRoom>> callback)
            {
                compositeDisposable = new CompositeDisposable();
                compositeDisposable.Add(zoneSender.ToObservable()
                    .Select(sender => sender?.Listeners?.ToObservable() ?? Observable.Return(Enumerable.Empty<IStandardRoom>()))
                    .Switch()
                    .Subscribe(items =>
                    {
                        if (!compositeDisposable.IsDisposed)
                        {
                            callback(items);
                        }
                    }));
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    compositeDisposable.Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        private readonly IModel iModel;
        private readonly IRoomInfo iInfoWatcher;

        private bool disposed = false;
        private bool isStandby = false;
        private bool isSelected = false;
        private bool hasListeners;
        private int listenerCount;
        /// <summary>
        /// Stays null until ListenersWatcher delivers its first list.
        /// </summary>
        private IList<ListenerViewModel> listeners;

        private readonly CompositeDisposable iDisposable = new CompositeDisposable();

        public RoomItem(IModel aModel, IStandardRoom aRoom)
        {
            iModel = aModel;
            Room = aRoom;

            // IsSelected is true only while the model's current room is this exact room instance.
            iDisposable.Add(aModel.Room.CreateWatcher(room =>
            {
                IsSelected = aRoom == room.Room;
            }));
            iDisposable.Add(aRoom.Standby.CreateWatcher(standby =>
            {
                IsStandby = standby == EStandby.On;
            }));

            var zoneSenderObservable = aRoom.ZoneSender.ToObservable();
            iDisposable.Add(new ListenersWatcher(aRoom.ZoneSender, listeners =>
            {
                // A list can arrive while disposal is in progress; ignoring it keeps new view
                // models out of a disposed container.
                if (iDisposable.IsDisposed)
                {
                    return;
                }

                // remove existing instances to avoid memory leaks
                if (Listeners != null)
                {
                    // CompositeDisposable.Remove also disposes each removed item, so the old view
                    // models unsubscribe and release their controllers.
                    foreach (var item in Listeners)
                    {
                        iDisposable.Remove(item);
                    }
                }

                // ToList builds the view models once; each listener room gets a new view model
                // whose parent is this room.
                Listeners = listeners.Select(listener => new ListenerViewModel(listener, aRoom)).ToList();
                foreach (var item in Listeners)
                {
                    iDisposable.Add(item);
                }
                ListenerCount = Listeners.Count;
                // Name embeds ListenerCount, so bindings to Name must refresh as well.
                RaisePropertyChanged("Name");

                HasListeners = Listeners.Any();
            }));

            IStandardRoomInfo info = aRoom.CreateInfoController();
            // RoomInfo receives four callbacks, and each one raises RoomInfo. The first also
            // raises Channel, and the second and third also raise Metadata, because those
            // properties read through iInfoWatcher.
            iInfoWatcher = new RoomInfo(info, () => {
                RaisePropertyChanged("Channel");
                RaisePropertyChanged("RoomInfo");
            }, () => {
                RaisePropertyChanged("Metadata");
                RaisePropertyChanged("RoomInfo");
            }, () => {
                RaisePropertyChanged("Metadata");
                RaisePropertyChanged("RoomInfo");
            }, () => {
                RaisePropertyChanged("RoomInfo");
            });
            // Both the watcher and the info controller it wraps are released with this item.
            iDisposable.Add(iInfoWatcher);
            iDisposable.Add(info);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls no-ops.
            if (disposing && !disposed)
            {                
                disposed = true;
                iDisposable.Dispose();
            }
        }

        // Properties
        public string Name
        {
            get
            {
                if (ListenerCount > 0)
                {
                    // For example, room "Kitchen" with 2 listeners gives "Kitchen  +2", with two
                    // spaces before the plus sign.
                    return string.Format("{0}  +{1}", Room.Name, ListenerCount);
                }
                return Room.Name;
            }
        }

        public IStandardRoom Room { get; private set; }

        public bool IsSelected
        {
            get { return isSelected; }
            private set { SetProperty(ref isSelected, value); }
        }

        public bool IsStandby
        {
            get { return isStandby; }
            private set { SetProperty(ref isStandby, value); }
        }

        public bool HasListeners
        {
            get { return hasListeners; }
            private set { SetProperty(ref hasListeners, value); }
        }

        public int ListenerCount
        {
            get { return listenerCount; }
            private set { SetProperty(ref listenerCount, value); }
        }

        public IList<ListenerViewModel> Listeners
        {
            get { return listeners; }
            private set { SetProperty(ref listeners, value); }
        }

        public IRoomInfo RoomInfo
        {
            get
            {
                return iInfoWatcher;
            }
        }

        public IInfoChannel Channel
        {
            get
            {
                return iInfoWatcher.Channel;
            }
        }

        public IInfoMetadata Metadata
        {
            get
            {
                return iInfoWatcher.Metadata;
            }
        }

        public ICommand CommandGroup
        {
            get
            {
                return new MvxCommand(() =>
                {
                    // The anonymous object carries the navigation parameters for GroupViewModel.
                    ShowViewModel<GroupViewModel>(
                        new
                        {
                            aRoomName = Room.Name // only pass the name so the view model can reload the room
                        });
                });
            }
        }

        public ICommand CommandStandby
        {
            get
            {
                return new MvxCommand(() =>
                {
                    // The state is read once, so the room, every listener and the tracked action
                    // all use the same target. A room on standby is switched on and logged as
                    // "StandbyOff".
                    var standby = IsStandby;

                    Room.SetStandby(!standby);

                    // Listeners is null until the first listener list arrives, so only the room
                    // itself is switched in that case.
                    if (Listeners != null)
                    {
                        foreach (var listener in Listeners)
                        {
                            listener.SetStandby(!standby);
                        }
                    }

                    iModel.Track("RoomsAction",
                        new Dictionary<string, string>
                        {
                            { "Action", standby ? "StandbyOff" : "StandbyOn" }
                        });
                });
            }
        }
    }
}
