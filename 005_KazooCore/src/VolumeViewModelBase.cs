/*
 * Tracks the current room's volume controllers and exposes the chosen controller's mute, volume
 * and volume limit for binding. A room watcher rebuilds a controller provider on every room change
 * and watches its controller list. When there are several controllers, one RoomVolumeItem is built
 * per controller, and the first one is the master and starts selected. When there is exactly one,
 * it becomes active directly. CreateVolume switches the active controller: it resets the exposed
 * values and drops the old watchers. It then watches HasVolume, and only while that is true does
 * it watch mute, volume and limit. Watchers are released in the order property watchers, HasVolume
 * watcher, list watcher, provider.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    /// <summary>
    /// Mute, Volume and VolumeLimit are only filled while the active controller reports HasVolume;
    /// otherwise they read false, 0 and 0.
    /// </summary>
    public abstract class VolumeViewModelBase : SuspendableMvxViewModel, IDisposable, IModalViewModel
    {
        readonly IModel iModel;
        readonly IDisposable iWatcher;
        readonly RoomVolumeName iRoomVolumeName = new RoomVolumeName();
        /// <summary>
        /// Rebuilt only for rooms with more than one controller; it stays empty for a single
        /// controller or for no room.
        /// </summary>
        readonly IList<RoomVolumeItem> iRoomVolumeItems = new ObservableCollection<RoomVolumeItem>();

        IDisposable iVolumeControllersWatcher;
        IDisposable iHasVolumeWatcher;
        /// <summary>
        /// Owned here: it is created in UpdateRoom and disposed in DisposeExistingController.
        /// </summary>
        IZoneVolumeControllerProvider iController;

        IDisposable iMuteWatcher;
        bool iMute;

        IDisposable iVolumeWatcher;
        /// <summary>
        /// Target of the three commands. It is null until a controller is chosen and again after
        /// the provider is disposed.
        /// </summary>
        IVolumeController iActiveVolumeController;

        IDisposable iVolumeLimitWatcher;
        uint iVolumeLimit;
        uint iVolume;

        bool iIsMultiroom;
        bool iHasVolume;

        bool disposed;

        public VolumeViewModelBase(IModel aModel)
        {
            iModel = aModel;
            // UpdateRoom runs for each room value the model reports, and this watcher is kept
            // until Dispose.
            iWatcher = aModel.Room.CreateWatcher(UpdateRoom);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The disposed flag makes a second Dispose call do nothing.
                if (!disposed)
                {
                    disposed = true;
                    // Items are released before the controller provider their controllers came
                    // from. The room watcher goes last.
                    DisposeRoomVolumeItems();
                    DisposeExistingController();
                    iWatcher.Dispose();
                }
            }
        }

        public bool Mute
        {
            get { return iMute; }
        }

        public uint Volume
        {
            get { return iVolume; }
        }

        public bool HasVolume
        {
            get { return iHasVolume; }
        }

        public bool IsMultiroom
        {
            get { return iIsMultiroom; }
        }

        public uint VolumeLimit
        {
            get { return iVolumeLimit; }
        }

        public uint VolumeMin
        {
            get { return 0; }
        }

        public ICommand CommandMute
        {
            get
            {
                // Forwards the requested state to the active controller. It does nothing when no
                // controller is active. A new command object is built on each read.
                return new MvxCommand<bool>((bool mute) =>
                    {
                        if (iActiveVolumeController != null)
                        {
                            iActiveVolumeController.SetMute(mute);
                        }
                    });
            }
        }

        public ICommand CommandIncrement
        {
            get
            {
                return new MvxCommand(() =>
                    {
                        if (iActiveVolumeController != null)
                        {
                            iActiveVolumeController.VolumeInc();
                        }
                    });
            }
        }

        public ICommand CommandDecrement
        {
            get
            {
                return new MvxCommand(() =>
                    {
                        if (iActiveVolumeController != null)
                        {
                            iActiveVolumeController.VolumeDec();
                        }
                    });
            }
        }

        public IList<RoomVolumeItem> RoomVolumeItems
        {
            get { return iRoomVolumeItems; }
        }

        public ICommand CommandSelect
        {
            get
            {
                return new MvxCommand<RoomVolumeItem>((RoomVolumeItem selectedRoomVolumeItem) =>
                {
                    // Items without volume cannot be selected; tapping them leaves the current
                    // controller active.
                    if (selectedRoomVolumeItem.HasVolume)
                    {
                        // IsMaster is copied before CreateVolume because CreateVolume marks items
                        // selected by matching both the name and the master flag.
                        iRoomVolumeName.IsMaster = selectedRoomVolumeItem.RoomVolumeName.IsMaster;
                        RaisePropertyChanged(() => RoomVolumeName);

                        CreateVolume(selectedRoomVolumeItem.VolumeController);
                    }
                });
            }
        }

        #region RoomVolumeItems

        private void DisposeRoomVolumeItems()
        {
            // Each item owns watchers on its controller, so every one is disposed before the
            // collection is emptied.
            foreach(RoomVolumeItem roomVolumeItem in iRoomVolumeItems)
            {
                roomVolumeItem.Dispose();
            }

            iRoomVolumeItems.Clear();
        }

        #endregion

        public RoomVolumeName RoomVolumeName
        {
            get { return iRoomVolumeName; }
        }

        void UpdateRoom(IModelRoom aModelRoom)
        {
            // Everything tied to the previous room is dropped first, including when the new room
            // is null, which leaves an empty, non-multiroom state.
            DisposeRoomVolumeItems();
            DisposeExistingController();

            if (aModelRoom.Room != null)
            {
                iController = new ZoneVolumeControllerProvider(iModel.WatchableThread, aModelRoom.Room);

                // This handler rebuilds all room-level state each time the provider reports its
                // controller list.
                iVolumeControllersWatcher = iController.VolumeControllers.CreateWatcher(
                    (IEnumerable<IVolumeController> volumes) =>
                        {
                            // Old items, values and watchers are cleared before the new list is
                            // examined, so an empty list leaves nothing active from before.
                            DisposeRoomVolumeItems();
                            SetEmptyVolumeProperties();

                            DisposeExistingVolumePropertyWatchers();
                            DisposeHasVolumeWatcher();

                            iIsMultiroom = false;

                            if (volumes.Any())
                            {
                                int numVolumes = volumes.Count();
                                // For example, 3 controllers give multiroom; 1 controller takes
                                // the single-controller branch.
                                iIsMultiroom = (numVolumes > 1);

                                if (iIsMultiroom)
                                {
                                    var volumesList = volumes.ToList();

                                    iRoomVolumeName.IsMaster = true;
                                    // This runs before any item is added, so CreateVolume's
                                    // selection pass sees an empty list. The loop below sets
                                    // selection itself.
                                    CreateVolume(volumesList[0]);
                                    RaisePropertyChanged(() => RoomVolumeName);

                                    for(int i=0; i < volumesList.Count; i++)
                                    {
                                        var volumeController = volumesList[i];
                                        var isMaster = (i == 0);
                                        // For item 0 both the name and master flag match what
                                        // CreateVolume just set, so it starts selected. The other
                                        // items have IsMaster false and start unselected, even if
                                        // a name matches.
                                        var isSelected = (volumeController.Name == iRoomVolumeName.Name && isMaster == iRoomVolumeName.IsMaster);
                                        var roomVolumeItem = new RoomVolumeItem(volumeController, isMaster);
                                        roomVolumeItem.IsSelected = isSelected;
                                        iRoomVolumeItems.Add(roomVolumeItem);
                                    }
                                }
                                else if (numVolumes == 1)
                                {
                                    // A single controller gets no RoomVolumeItem, so
                                    // RoomVolumeItems stays empty.
                                    CreateVolume(volumes.ElementAt(0));
                                }
                            }

                            RaisePropertyChanged(() => RoomVolumeItems);
                            RaisePropertyChanged(() => IsMultiroom);
                        });
            }
        }

        void CreateVolume(IVolumeController aVolumeController)
        {
            // Values from the previous controller are cleared, so the view shows zeros until the
            // new controller reports.
            SetEmptyVolumeProperties();

            DisposeExistingVolumePropertyWatchers();
            DisposeHasVolumeWatcher();

            iActiveVolumeController = aVolumeController;

            // UpdateRoomVolumeName
            iRoomVolumeName.Name = aVolumeController.Name;
            RaisePropertyChanged(() => RoomVolumeName);

            // This keeps at most the item matching both the current name and master flag marked as
            // selected.
            foreach (var roomVolumeItem in RoomVolumeItems)
            {
                roomVolumeItem.IsSelected = (roomVolumeItem.RoomVolumeName.Name == iRoomVolumeName.Name && roomVolumeItem.RoomVolumeName.IsMaster == iRoomVolumeName.IsMaster);
            }

            // Reports are handled in two stages. Each HasVolume report replaces the mute, volume
            // and limit watchers. When volume appears, they are recreated; when it goes away, they
            // stay disposed and the values are zeroed.
            iHasVolumeWatcher = aVolumeController.HasVolume.CreateWatcher(
                (bool hasVolume) =>
                {
                    DisposeExistingVolumePropertyWatchers();

                    if (hasVolume)
                    {
                        iMuteWatcher = aVolumeController.Mute.CreateWatcher(
                            (bool m) =>
                            {
                                iMute = m;
                                RaisePropertyChanged(() => Mute);
                            });
                        iVolumeWatcher = aVolumeController.Volume.CreateWatcher(
                            (uint v) =>
                            {
                                iVolume = v;
                                RaisePropertyChanged(() => Volume);
                            });
                        iVolumeLimitWatcher = aVolumeController.VolumeLimit.CreateWatcher(
                            (uint vl) =>
                            {
                                iVolumeLimit = vl;
                                RaisePropertyChanged(() => VolumeLimit);
                            });

                        // VolumeMin is constant at 0 and is raised so bindings pick it up once
                        // volume becomes available.
                        RaisePropertyChanged(() => VolumeMin);
                    }
                    else
                    {
                        SetEmptyVolumeProperties();
                    }

                    // HasVolume is published only after the value watchers are set up or the
                    // values are cleared.
                    iHasVolume = hasVolume;
                    RaisePropertyChanged(() => HasVolume);
                });
        }

        void DisposeExistingController()
        {
            SetEmptyVolumeProperties();

            DisposeExistingVolumePropertyWatchers();
            DisposeHasVolumeWatcher();

            if (iVolumeControllersWatcher != null)
            {
                iVolumeControllersWatcher.Dispose();
                iVolumeControllersWatcher = null;
            }

            // The active controller is only cleared when a provider existed, because the active
            // controller comes from that provider.
            if (iController != null)
            {
                iController.Dispose();
                iController = null;
                iActiveVolumeController = null;
            }
        }

        void DisposeHasVolumeWatcher()
        {
            if (iHasVolumeWatcher != null)
            {
                iHasVolumeWatcher.Dispose();
                iHasVolumeWatcher = null;
            }
        }

        /// <summary>
        /// Every reset raises all three notifications, even if the values were already at their
        /// defaults.
        /// </summary>
        void SetEmptyVolumeProperties()
        {
            iMute = false;
            RaisePropertyChanged(() => Mute);

            iVolume = 0;
            RaisePropertyChanged(() => Volume);

            iVolumeLimit = 0;
            RaisePropertyChanged(() => VolumeLimit);
        }

        void DisposeExistingVolumePropertyWatchers()
        {
            if (iMuteWatcher != null)
            {
                iMuteWatcher.Dispose();
                iMuteWatcher = null;
            }

            if (iVolumeWatcher != null)
            {
                iVolumeWatcher.Dispose();
                iVolumeWatcher = null;
            }

            if (iVolumeLimitWatcher != null)
            {
                iVolumeLimitWatcher.Dispose();
                iVolumeLimitWatcher = null;
            }
        }
    }

    /// <summary>
    /// Row model for one controller in a multiroom list. It shows that controller's mute and
    /// volume, but not its limit, and its commands act on that controller directly rather than on
    /// the view model's active one.
    /// </summary>
    public class RoomVolumeItem : IDisposable, INotifyPropertyChanged
    {
        IDisposable iHasVolumeWatcher;

        IDisposable iMuteWatcher;
        bool iMute;

        IDisposable iVolumeWatcher;
        uint iVolume;

        IVolumeController iVolumeController;
        RoomVolumeName iRoomVolumeName;
        bool iIsSelected;
        bool isDisposed;

        public RoomVolumeItem(IVolumeController aVolumeController, bool aIsMaster)
        {
            iVolumeController = aVolumeController;
            iRoomVolumeName = new RoomVolumeName(aIsMaster, aVolumeController.Name);
            // Raised from the constructor, so only handlers already attached at that point would
            // see it.
            RaisePropertyChanged(new PropertyChangedEventArgs("RoomVolumeName"));

            // Mute and Volume are updated immediately on each report. HasVolume itself is set
            // later through the scheduled action below.
            iHasVolumeWatcher = aVolumeController.HasVolume.CreateWatcher(
                (bool hasVolume) =>
                    {
                        DisposeExistingVolumePropertyWatchers();

                        if (hasVolume)
                        {
                            iMuteWatcher = aVolumeController.Mute.CreateWatcher(
                                (bool m) =>
                                    {
                                        iMute = m;
                                        RaisePropertyChanged(new PropertyChangedEventArgs("Mute"));
                                    });

                            iVolumeWatcher = aVolumeController.Volume.CreateWatcher(
                                (uint v) =>
                                    {
                                        iVolume = v;
                                        RaisePropertyChanged(new PropertyChangedEventArgs("Volume"));
                                    });
                        }
                        else
                        {
                            iMute = false;
                            RaisePropertyChanged(new PropertyChangedEventArgs("Mute"));

                            iVolume = 0;
                            RaisePropertyChanged(new PropertyChangedEventArgs("Volume"));
                        }

                        ((IWatchableThread)aVolumeController.HasVolume).Schedule(() =>
                            {
                                if (!isDisposed)
                                {
                                    HasVolume = hasVolume;
                                    RaisePropertyChanged(new PropertyChangedEventArgs("HasVolume"));
                                }
                            });
                    });
        }

        public bool HasVolume {get;set;}

        void DisposeExistingVolumePropertyWatchers()
        {
            if (iMuteWatcher != null)
            {
                iMuteWatcher.Dispose();
                iMuteWatcher = null;
            }

            if (iVolumeWatcher != null)
            {
                iVolumeWatcher.Dispose();
                iVolumeWatcher = null;
            }
        }

        public void Dispose()
        {
            // The flag is set first, so any scheduled HasVolume update that runs afterwards is
            // ignored.
            isDisposed = true;

            DisposeExistingVolumePropertyWatchers();

            if (iHasVolumeWatcher != null)
            {
                iHasVolumeWatcher.Dispose();
                iHasVolumeWatcher = null;
            }
        }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, args);
            }
        }

        #endregion

        public RoomVolumeName RoomVolumeName
        {
            get { return iRoomVolumeName; }
        }

        public bool Mute
        {
            get { return iMute; }
        }

        public uint Volume
        {
            get { return iVolume; }
        }
            
        public IVolumeController VolumeController
        {
            get { return iVolumeController; }
        }
            
        public bool IsSelected
        {
            get { return iIsSelected; }
            // Every set raises the notification, even when the value is unchanged.
            set
            {
                iIsSelected = value;
                RaisePropertyChanged(new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public ICommand CommandMute
        {
            get
            {
                // The bool argument is not used. The command flips the cached iMute and sends the
                // flipped value, and the Mute watcher overwrites iMute whenever the controller
                // reports.
                return new MvxCommand<bool>((bool mute) =>
                {
                    if (iVolumeController != null)
                    {
                        iMute = !iMute;
                        iVolumeController.SetMute (iMute);
                    }
                });
            }
        }

        public ICommand CommandIncrement
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (iVolumeController != null)
                    {
                        iVolumeController.VolumeInc();
                    }
                });
            }
        }

        public ICommand CommandDecrement
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (iVolumeController != null)
                    {
                        iVolumeController.VolumeDec();
                    }
                });
            }
        }
    }
}
