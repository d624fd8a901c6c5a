/*
 * Tracks the selected room's playback for a now-playing screen and exposes it as bindable
 * properties and commands. Each room report calls UpdateRoom, which first tears down every
 * controller and watcher from the previous room. It then builds a room controller, an info
 * controller wrapped in RoomInfo, and a time controller for the new room. Playback-mode and
 * next-track watchers exist only while the room controller reports active, and position watchers
 * only while the time controller does. Going inactive disposes them and resets their values,
 * raising PropertyChanged so bound views show defaults. Subclasses hook metadata changes through
 * OnMetadataChanged.
 */
using System;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public abstract class NowPlayingViewModel : NavigableViewModel<NavigationParameters>, IDisposable, IModalViewModel
    {
        /// <summary>
        /// Watch on the model's current room, kept until Dispose; everything below is replaced per
        /// room.
        /// </summary>
        private readonly IDisposable iWatcher;

        /// <summary>
        /// Null while no room is selected; the commands assert that it is set.
        /// </summary>
        private IStandardRoomController iRoomController;
        
        private IDisposable iWatcherSeekActive;
        private IDisposable iCanSeekWatcher;
        private IDisposable iHasPlayModeWatcher;
        private IDisposable iShuffleWatcher;
        private IDisposable iRepeatWatcher;

        private bool iCanSeek;
        private bool iHasPlayMode;
        private bool iShuffle;
        private bool iRepeat;
        
        private IDisposable iHasInfoNextWatcher;
        private bool iHasMetadataNext;
        
        private IDisposable iInfoNextWatcher;
        private IInfoMetadata iMetadataNext;
        
        private IStandardRoomInfo iInfo;
        /// <summary>
        /// Wraps the info controller and forwards its four change notifications. It is null while
        /// there is no room, so the getters below then return null.
        /// </summary>
        private IRoomInfo iInfoWatcher;
        
        private IStandardRoomTime iTime;
        private IDisposable iWatcherTimeActive;
        
        private IDisposable iWatcherTimeSeconds;
        private uint iSeconds;

        private IDisposable iWatcherTimeDuration;
        private uint iDuration;
        
        private IDisposable iWatcherZoneSender;
        private IDisposable iWatcherHasListeners;
        private bool iHasListeners;
        
        private bool disposed;

        protected readonly IModel iModel;

        protected NowPlayingViewModel(IModel aModel)
            : base(aModel)
        {
            iModel = aModel;

            // Every room report goes to UpdateRoom, including one whose Room is null, which only
            // tears down.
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
                // Room-scoped resources go first, then the room watch itself.
                DisposeExistingControllers();
                iWatcher.Dispose();
            }
        }

        public IInfoChannel Channel
        {
            get
            {
                return iInfoWatcher == null ? null : iInfoWatcher.Channel;
            }
        }
        
        public IInfoMetadata Metadata
        {
            get
            {
                return iInfoWatcher == null ? null : iInfoWatcher.Metadata;
            }
        }

        public IInfoMetatext Metatext
        {
            get
            {
                return iInfoWatcher == null ? null : iInfoWatcher.Metatext;
            }
        }

        public IInfoDetails Details
        {
            get
            {
                return iInfoWatcher == null ? null : iInfoWatcher.Details;
            }
        }

        public IRoomInfo RoomInfo
        {
            get
            {
                return iInfoWatcher == null ? null : iInfoWatcher;
            }
        }

        public uint Seconds
        {
            get
            {
                return iSeconds;
            }
        }
        
        public uint Duration
        {
            get
            {
                return iDuration;
            }
        }

        public bool HasDuration
        {
            get
            {
                // A reported duration of 0 counts as none. So HasDuration is false before any
                // duration arrives and after the time watchers reset it.
                return iDuration != 0;
            }
        }

        public bool HasListeners
        {
            get
            {
                return iHasListeners;
            }
        }

        public bool CanSeek
        {
            get
            {
                return iCanSeek;
            }
        }

        public bool Repeat
        {
            get
            {
                return iRepeat;
            }
        }

        public bool Shuffle
        {
            get
            {
                return iShuffle;
            }
        }

        public bool HasPlayMode
        {
            get
            {
                return iHasPlayMode;
            }
        }

        public bool HasMetadataNext
        {
            get
            {
                return iHasMetadataNext;
            }
        }

        public IInfoMetadata MetadataNext
        {
            get
            {
                return iMetadataNext;
            }
        }

        // commands

        public ICommand CommandSetRepeat
        {
            get
            {
                return new MvxCommand<bool>(value =>
                {
                    // Each command relies on a selected room; with no room the controller is null
                    // and the assert fires.
                    Do.Assert(iRoomController != null);
                    iRoomController.SetRepeat(value);
                });
            }
        }

        public ICommand CommandSetShuffle
        {
            get
            {
                return new MvxCommand<bool>(value =>
                {
                    Do.Assert(iRoomController != null);
                    iRoomController.SetShuffle(value);
                });
            }
        }

        public ICommand CommandSeekSeconds
        {
            get
            {
                return new MvxCommand<uint>(seconds =>
                {
                    Do.Assert(iRoomController != null);
                    // Passes the seconds value straight to the controller; CanSeek tells a view
                    // whether seeking is offered.
                    iRoomController.Seek(seconds);
                });
            }
        }

        public ICommand CommandNext
        {
            get
            {
                return new MvxCommand(() =>
                {
                    Do.Assert(iRoomController != null);
                    iRoomController.Next();
                });
            }
        }
        
        /// <summary>
        /// Called from the metadata callback before the Metadata change is raised, so a subclass
        /// can update its own state ahead of bound views.
        /// </summary>
        protected virtual void OnMetadataChanged()
        {
        }

        private void UpdateRoom(IModelRoom aModelRoom)
        {
            // Clears the previous room's controllers and watchers even when the new Room is null.
            // A null room leaves every property at its default and the commands without a
            // controller.
            DisposeExistingControllers();
            
            if (aModelRoom.Room != null)
            {
                // A new controller per room; the previous one was disposed at the top of this
                // method.
                iRoomController = aModelRoom.Room.CreateController();

                // The mode and next-track watchers are created inside this callback, so they exist
                // only while the controller reports active. On inactive, each is disposed and its
                // value reset to false or null.
                iWatcherSeekActive = iRoomController.Active.CreateWatcher(active =>
                {
                    if (active)
                    {
                        iShuffleWatcher = iRoomController.Shuffle.CreateWatcher(val =>
                        {
                            iShuffle = val;
                            RaisePropertyChanged(() => Shuffle);
                        });
                        iRepeatWatcher = iRoomController.Repeat.CreateWatcher(val =>
                        {
                            iRepeat = val;
                            RaisePropertyChanged(() => Repeat);
                        });
                        
                        iHasPlayModeWatcher = iRoomController.HasPlayMode.CreateWatcher(hasPlayMode =>
                        {
                            iHasPlayMode = hasPlayMode;
                            RaisePropertyChanged(() => HasPlayMode);
                        });

                        iCanSeekWatcher = iRoomController.CanSeek.CreateWatcher(canSeek =>
                        {
                            iCanSeek = canSeek;
                            RaisePropertyChanged(() => CanSeek);
                        });
                        
                        // Each HasInfoNext report drops the old next-track watcher and makes a new
                        // one only when true, so MetadataNext is null whenever no next item is
                        // offered. HasMetadataNext is raised after the inner watcher is in place.
                        iHasInfoNextWatcher = iRoomController.HasInfoNext.CreateWatcher(hasInfoNext =>
                        {
                            DisposeExistingInfoNextWatcher();
                            if (hasInfoNext)
                            {
                                iInfoNextWatcher = iRoomController.InfoNext.CreateWatcher(infoNext =>
                                {
                                    iMetadataNext = infoNext;
                                    RaisePropertyChanged(() => MetadataNext);
                                });
                            }

                            iHasMetadataNext = hasInfoNext;
                            RaisePropertyChanged(() => HasMetadataNext);
                        });
                    }
                    else
                    {
                        DisposeExistingRepeatWatcher();
                        DisposeExistingShuffleWatcher();
                        DisposeExistingHasPlayModeWatcher();
                        DisposeExistingSeekWatcher();
                        DisposeExistingInfoNextWatchers();
                    }
                });
                
                // The info and time controllers are made for every non-null room, whatever the
                // room controller's active state.
                iInfo = aModelRoom.Room.CreateInfoController();
                // The four callbacks cover channel, metadata, metatext and details changes. Each
                // raises its own property plus RoomInfo, since RoomInfo exposes all four.
                iInfoWatcher = new RoomInfo(iInfo, 
                    () =>
                    {
                        RaisePropertyChanged(() => Channel);
                        RaisePropertyChanged(() => RoomInfo);
                    }, 
                    () =>
                    {
                        OnMetadataChanged();
                        RaisePropertyChanged(() => Metadata);
                        RaisePropertyChanged(() => RoomInfo);
                    },
                    () =>
                    {
                        RaisePropertyChanged(() => Metatext);
                        RaisePropertyChanged(() => RoomInfo);
                    },
                    () =>
                    {
                        RaisePropertyChanged(() => Details);
                        RaisePropertyChanged(() => RoomInfo);
                    });
                
                iTime = aModelRoom.Room.CreateTimeController();
                // Same pattern for position: the Seconds and Duration watchers exist only while
                // the time controller is active, and both reset to 0 when it is not.
                iWatcherTimeActive = iTime.Active.CreateWatcher(active =>
                {
                    if (active)
                    {
                        iWatcherTimeSeconds = iTime.Seconds.CreateWatcher(seconds =>
                        {
                            iSeconds = seconds;
                            RaisePropertyChanged(() => Seconds);
                        });
                                
                        iWatcherTimeDuration = iTime.Duration.CreateWatcher(duration =>
                        {
                            iDuration = duration;
                            RaisePropertyChanged(() => Duration);
                            // HasDuration derives from Duration, so it is raised alongside.
                            RaisePropertyChanged(() => HasDuration);
                        });
                    }
                    else
                    {
                        DisposeExistingTimeWatchers();
                    }
                });
                
                iWatcherZoneSender = aModelRoom.Room.ZoneSender.CreateWatcher(sender =>
                {
                    // Each zone sender report replaces the listener watcher; a null Sender leaves
                    // HasListeners false.
                    DisposeExistingZoneSenderWatchers();
                            
                    if (sender.Sender != null)
                    {
                        // The reset just above must have removed any earlier listener watcher,
                        // which the assert checks.
                        Do.Assert(iWatcherHasListeners == null);
                        iWatcherHasListeners = sender.HasListeners.CreateWatcher(hasListeners =>
                        {
                            iHasListeners = hasListeners;
                            RaisePropertyChanged(() => HasListeners);
                        });
                    }
                });
            }
        }
        
        private void DisposeExistingControllers()
        {
            // Order matters here. Each watcher is disposed before the controller it observes, the
            // info wrapper before the info controller, and the active watcher before the watchers
            // its callback creates.
            if (iInfoWatcher != null)
            {
                iInfoWatcher.Dispose();
                iInfoWatcher = null;
            }
            if (iInfo != null)
            {
                iInfo.Dispose();
                iInfo = null;
            }
            
            if (iWatcherSeekActive != null)
            {
                iWatcherSeekActive.Dispose();
                iWatcherSeekActive = null;
            }

            DisposeExistingRepeatWatcher();
            DisposeExistingShuffleWatcher();
            DisposeExistingHasPlayModeWatcher();
            DisposeExistingSeekWatcher();
            DisposeExistingInfoNextWatchers();

            // The room controller is released only after every watcher on its properties is gone.
            if (iRoomController != null)
            {
                iRoomController.Dispose();
                iRoomController = null;
            }
            
            // Position watchers go first, then the active watcher and the time controller they
            // depend on.
            DisposeExistingTimeWatchers();
            if (iWatcherTimeActive != null)
            {
                iWatcherTimeActive.Dispose();
                iWatcherTimeActive = null;
            }
            
            if (iTime != null)
            {
                iTime.Dispose();
                iTime = null;
            }
            
            // Listener watcher first, then the zone sender watch that creates it.
            DisposeExistingZoneSenderWatchers();
            if (iWatcherZoneSender != null)
            {
                iWatcherZoneSender.Dispose();
                iWatcherZoneSender = null;
            }
        }

        /// <summary>
        /// Each DisposeExisting helper resets its value and raises the change before releasing its
        /// watcher. It skips a null watcher, so it can run when nothing was created.
        /// </summary>
        private void DisposeExistingHasPlayModeWatcher()
        {
            iHasPlayMode = false;
            RaisePropertyChanged(() => HasPlayMode);
            if (iHasPlayModeWatcher != null)
            {
                iHasPlayModeWatcher.Dispose();
                iHasPlayModeWatcher = null;
            }
        }

        private void DisposeExistingRepeatWatcher()
        {
            iRepeat = false;
            RaisePropertyChanged(() => Repeat);
            if (iRepeatWatcher != null)
            {
                iRepeatWatcher.Dispose();
                iRepeatWatcher = null;
            }
        }

        private void DisposeExistingShuffleWatcher()
        {
            iShuffle = false;
            RaisePropertyChanged(() => Shuffle);
            if (iShuffleWatcher != null)
            {
                iShuffleWatcher.Dispose();
                iShuffleWatcher = null;
            }
        }

        private void DisposeExistingSeekWatcher()
        {
            iCanSeek = false;
            RaisePropertyChanged(() => CanSeek);
            if (iCanSeekWatcher != null)
            {
                iCanSeekWatcher.Dispose();
                iCanSeekWatcher = null;
            }
        }

        private void DisposeExistingInfoNextWatchers()
        {
            // Clears the has-next flag and its watcher, then the inner next-track watcher it may
            // have created.
            iHasMetadataNext = false;	
            RaisePropertyChanged(() => HasMetadataNext);
            if (iHasInfoNextWatcher != null)
            {
                iHasInfoNextWatcher.Dispose();
                iHasInfoNextWatcher = null;
            }
            
            DisposeExistingInfoNextWatcher();
        }
        
        private void DisposeExistingInfoNextWatcher()
        {
            // MetadataNext becomes null before the watcher is released, so no stale next item
            // stays bound.
            iMetadataNext = null;
            RaisePropertyChanged(() => MetadataNext);
            if (iInfoNextWatcher != null)
            {
                iInfoNextWatcher.Dispose();
                iInfoNextWatcher = null;
            }
        }
        
        private void DisposeExistingTimeWatchers()
        {
            // Resets seconds and duration to 0 and raises HasDuration too, so it reads false.
            iSeconds = 0;
            RaisePropertyChanged(() => Seconds);
            if (iWatcherTimeSeconds != null)
            {
                iWatcherTimeSeconds.Dispose();
                iWatcherTimeSeconds = null;
            }

            iDuration = 0;
            RaisePropertyChanged(() => Duration);
            RaisePropertyChanged(() => HasDuration);
            if (iWatcherTimeDuration != null)
            {
                iWatcherTimeDuration.Dispose();
                iWatcherTimeDuration = null;
            }   
        }

        private void DisposeExistingZoneSenderWatchers()
        {
            // Resets the listener flag to false even when no listener watcher exists.
            iHasListeners = false;
            RaisePropertyChanged(() => HasListeners);
            if (iWatcherHasListeners != null)
            {
                iWatcherHasListeners.Dispose();
                iWatcherHasListeners = null;
            }
        }
    }
}
