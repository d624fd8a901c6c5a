/*
 * Tracks the selected room's volume and mute for binding, and lets subclasses open a volume view
 * through Open. Watchers are nested in a chain: room, then a ZoneVolumeControllerProvider, then
 * its VolumeControllers list, then the first controller's HasVolume, then its Mute and Volume.
 * When any level fires, the levels below it are disposed and the values reset to unavailable,
 * unmuted and zero before the chain is rebuilt. VolumeState combines availability and mute into
 * one value for display.
 */
using System;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public abstract class VolumeControlViewModelBase : SuspendableMvxViewModel, IDisposable, IModalViewModel
    {

        private readonly IModel iModel;
        private readonly IDisposable iWatcher;

        private bool iHasVolume;
        private IDisposable iVolumeControllersWatcher;
        private IDisposable iHasVolumeWatcher;
        /// <summary>
        /// Created for each room with a non-null Room, owned here and disposed in
        /// DisposeExistingController.
        /// </summary>
        private IZoneVolumeControllerProvider iController;
        private IDisposable iMuteWatcher;
        private bool iMute;
        private IDisposable iVolumeWatcher;
        private uint iVolume;
        private EVolumeState iVolumeState;
        private bool disposed;

        public VolumeControlViewModelBase(IModel aModel)
        {
            iModel = aModel;

            // Unavailable until a controller with volume reports in.
            iVolumeState = EVolumeState.EVS_Unavailable;
            iWatcher = aModel.Room.CreateWatcher(UpdateRoom);
        }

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
                DisposeExistingController();

                iWatcher.Dispose();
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

        public EVolumeState VolumeState
        {
            get { return iVolumeState; }
        }

        public System.Windows.Input.ICommand CommandOpen
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (iHasVolume)
                    {
                        // Open is called only once a volume controller has reported HasVolume
                        // true.
                        Open();
                    }
                });
            }
        }

        protected abstract void Open();

        private void UpdateRoom(IModelRoom aModelRoom)
        {
            // HasVolume is reset and raised here, because DisposeExistingController resets only
            // the volume, mute and state values.
            DisposeExistingController();
            iHasVolume = false;
            RaisePropertyChanged(() => HasVolume);
            
            if (aModelRoom.Room != null)
            {
                iController = new ZoneVolumeControllerProvider(iModel.WatchableThread, aModelRoom.Room);
                iVolumeControllersWatcher = iController.VolumeControllers.CreateWatcher(z =>
                {
                    // Every list change drops the state and watchers that belonged to the previous
                    // first controller.
                    SetEmptyVolumeProperties();
                    DisposeExistingVolumePropertyWatchers();
                    DisposeHasVolumeWatcher();
                    if (z.Any())
                    {
                        // Only the first controller in the list drives these properties.
                        var c = z.ElementAt(0);
                        iHasVolumeWatcher = c.HasVolume.CreateWatcher(hasVolume =>
                        {
                            // A repeated true would otherwise add a second pair of Mute and Volume
                            // watchers.
                            DisposeExistingVolumePropertyWatchers();
                            if (hasVolume)
                            {
                                iVolumeState = EVolumeState.EVS_Available;
                                RaisePropertyChanged(() => VolumeState);
                                iMuteWatcher = c.Mute.CreateWatcher(m =>
                                {
                                    // Mute true gives EVS_Mute and false gives EVS_Available; both
                                    // appear only while hasVolume is true.
                                    iVolumeState = m ? EVolumeState.EVS_Mute : EVolumeState.EVS_Available;
                                    RaisePropertyChanged(() => VolumeState);
                                    iMute = m;
                                    RaisePropertyChanged(() => Mute);
                                });
                                iVolumeWatcher = c.Volume.CreateWatcher(v =>
                                {
                                    iVolume = v;
                                    RaisePropertyChanged(() => Volume);
                                });
                            }
                            else
                            {
                                SetEmptyVolumeProperties();
                            }
                            // Set after either branch, so HasVolume turns true only once the mute
                            // and volume watchers exist.
                            iHasVolume = hasVolume;
                            RaisePropertyChanged(() => HasVolume);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Release runs from the inner watchers outward: values, Mute and Volume watchers, the
        /// HasVolume watcher, the list watcher, then the provider.
        /// </summary>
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

            if (iController != null)
            {
                iController.Dispose();
                iController = null;
            }
        }

        private void SetEmptyVolumeProperties()
        {
            iVolumeState = EVolumeState.EVS_Unavailable;
            RaisePropertyChanged(() => VolumeState);
            iMute = false;
            RaisePropertyChanged(() => Mute);
            // A reset Volume of 0 looks the same as a real zero; VolumeState EVS_Unavailable tells
            // them apart.
            iVolume = 0;
            RaisePropertyChanged(() => Volume);
        }

        private void DisposeExistingVolumePropertyWatchers()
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

        private void DisposeHasVolumeWatcher()
        {
            if (iHasVolumeWatcher != null)
            {
                iHasVolumeWatcher.Dispose();
                iHasVolumeWatcher = null;
            }
        }
    }
}
