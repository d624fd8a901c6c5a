/*
 * Tracks the selected room's playback controller and exposes its transport state and play, pause,
 * stop and skip commands for binding. The constructor hands UpdateRoom to the model's room
 * watcher. Each room change disposes the previous controller chain, creates a new controller and
 * watches its Active flag. While the controller is active, six watchers copy its capability flags
 * and transport state into fields and raise the matching property changes. When it goes inactive,
 * those watchers are dropped and every field is reset. The public flags and commands combine each
 * capability with HasSourceControl, so nothing is enabled or called without source control.
 */
using System;
using System.Reactive.Disposables;
using System.Xml.Serialization;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using ohLog;

using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public abstract class TransportControlsViewModelBase : SuspendableMvxViewModel , IDisposable, IModalViewModel
    {
        private readonly ILog iLog;
        private readonly IDisposable iWatcher;
        /// <summary>
        /// Holds the watchers added each time the controller reports active; the 10 is only an
        /// initial capacity. It is emptied on deactivation, on a room change and on dispose.
        /// </summary>
        private readonly CompositeDisposable roomWatchers;

        /// <summary>
        /// Null until a room with a non-null Room arrives. The commands reach it only after
        /// checking iHasSourceControl, which only a watcher on this controller can set to true, and
        /// which is reset to false before the controller is released.
        /// </summary>
        private IStandardRoomController iController;
        private IDisposable iWatcherActive;
        private bool canNext;
        private bool canPrev;
        private bool disposed;
        private bool iCanPause;
        private bool iCanStop;
        private bool iHasSourceControl;
        private string iTransportState;
        
        public TransportControlsViewModelBase(IModel aModel)
        {
            
            iLog = aModel.Log;
            roomWatchers = new CompositeDisposable(10);
            iWatcher = aModel.Room.CreateWatcher(UpdateRoom);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns a second Dispose into a no-op. A call with disposing false
            // releases nothing.
            if (disposing && !disposed)
            {
                disposed = true;
                DisposeExistingControllers();

                iWatcher.Dispose();
            }
        }

        public bool HasSourceControl
        {
            get { return iHasSourceControl; }
        }

        public bool CanSkip
        {
            // True when either direction is available; CanNext and CanPrev already include the
            // source-control check.
            get { return CanNext || CanPrev; }
        }
        
        public bool CanNext
        {
            get { return canNext && iHasSourceControl; }
        }
        
        public bool CanPrev
        {
            get { return canPrev && iHasSourceControl; }
        }
       
        public bool CanPause
        {
            get { return iCanPause && iHasSourceControl; }
        }
        
        public bool CanStop
        {
            get { return iCanStop && iHasSourceControl; }
        }
        
        public string TransportState
        {
            get { return iTransportState; }
        }
        
        public bool ShowPlay
        {
            get {
                // No source-control check here. The empty string set on reset also shows Play, so
                // a room without an active controller still shows Play.
                return iTransportState == "Stopped" 
                    || iTransportState == "Paused"
                    || String.IsNullOrEmpty(iTransportState);
            }
        }
        
        public bool ShowPause
        {
            get { return iHasSourceControl && iCanPause && iTransportState == "Playing"; }
        }
        
        public bool ShowStop
        {
            get
            {
                // Stop takes the place of Pause while playing if pausing is unsupported, and is
                // offered during Buffering and Waiting. For example, Playing with iCanPause false
                // gives ShowStop true and ShowPause false.
                if (iHasSourceControl)
                {
                    return (!iCanPause && iTransportState == "Playing") ||
                           iTransportState == "Buffering" ||
                           iTransportState == "Waiting";
                }

                return false;
            }
        }

        public System.Windows.Input.ICommand CommandPrevious
        {
            get 
            {
                // A new command is built on every get and has no CanExecute, so the action repeats
                // the guard itself.
                return new MvxCommand(() =>
                {
                    if (iHasSourceControl && canPrev)
                    {
                        iController.Previous();
                    }
                });
            }
        }
        
        public System.Windows.Input.ICommand CommandPlayback
        {
            get 
            {
                return new MvxCommand(() =>
                {
                    if (iHasSourceControl)
                    {
                        // Mirrors the Show* properties. Playing pauses if possible and otherwise
                        // stops; Buffering and Waiting only stop; Stopped and Paused play. For
                        // example, Playing with iCanPause false and iCanStop true calls Stop.
                        switch (iTransportState)
                        {
                            case "Playing":
                            {
                                if (iCanPause)
                                {
                                    iController.Pause();
                                }
                                else if (iCanStop)
                                {
                                    iController.Stop();
                                }

                                break;
                            }
                            case "Buffering":
                            case "Waiting":
                            {
                                if (iCanStop)
                                {
                                    iController.Stop();
                                }

                                break;
                            }
                            case "Stopped":
                            case "Paused":
                                iController.Play();
                                break;
                            default:
                                // The empty state left by a reset also lands here and is logged.
                                iLog.Write(string.Format("Unknown transport state: {0}\n", iTransportState));
                                break;
                        }
                    }
                });
            }
        }
        
        public System.Windows.Input.ICommand CommandNext
        {
            get 
            {
                return new MvxCommand(() =>
                {
                    if (iHasSourceControl && canNext)
                    {
                        iController.Next();
                    }
                });
            }
        }

        void UpdateRoom(IModelRoom aModelRoom)
        {
            // The old controller and its watchers are released first, so callbacks from the
            // previous room cannot overwrite fields after the switch.
            DisposeExistingControllers();

            if (aModelRoom.Room != null)
            {
                iController = aModelRoom.Room.CreateController();
                // The callback reads the iController field at the time it runs, not a captured
                // copy.
                iWatcherActive = iController.Active.CreateWatcher(active =>
                {
                    if (active)
                    {
                        // Every capability and Show value depends on source control, so this
                        // change raises all properties.
                        roomWatchers.Add(iController.HasSourceControl.CreateWatcher(hasSourceControl =>
                        {
                            iHasSourceControl = hasSourceControl;
                            this.RaiseAllPropertiesChanged();
                        }));

                        roomWatchers.Add(iController.CanNext.CreateWatcher(canNext =>
                        {
                            this.canNext = canNext;
                            // CanSkip is derived from canNext, so it is raised as well.
                            RaisePropertyChanged(() => CanSkip);
                            RaisePropertyChanged(() => CanNext);
                        }));

                        roomWatchers.Add(iController.CanPrev.CreateWatcher(canPrev =>
                        {
                            this.canPrev = canPrev;
                            RaisePropertyChanged(() => CanSkip);
                            RaisePropertyChanged(() => CanPrev);
                        }));

                        roomWatchers.Add(iController.CanPause.CreateWatcher(canPause =>
                        {
                            iCanPause = canPause;
                            RaisePropertyChanged(() => CanPause);
                            RaisePropertyChanged(() => ShowPause);
                            // ShowPause and ShowStop both read iCanPause.
                            RaisePropertyChanged(() => ShowStop);
                        }));

                        roomWatchers.Add(iController.CanStop.CreateWatcher(canStop =>
                        {
                            iCanStop = canStop;
                            RaisePropertyChanged(() => CanStop);
                        }));

                        roomWatchers.Add(iController.TransportState.CreateWatcher(transportState =>
                        {
                            iTransportState = transportState;
                            RaisePropertyChanged(() => TransportState);
                            RaisePropertyChanged(() => ShowPlay);
                            RaisePropertyChanged(() => ShowPause);
                            RaisePropertyChanged(() => ShowStop);
                        }));
                    }
                    else
                    {
                        // Only the value watchers and fields are reset. The controller and the
                        // Active watcher stay, so a later active value rebuilds the watchers.
                        DisposeExistingWatchers();
                    }
                });
            }
        }

        /// <summary>
        /// Release runs from the inside out: the value watchers first, because they were created
        /// from the controller's properties, then the Active watcher, then the controller.
        /// </summary>
        void DisposeExistingControllers()
        {
            DisposeExistingWatchers();

            if (iWatcherActive != null)
            {
                iWatcherActive.Dispose();
                iWatcherActive = null;
            }

            if (iController != null)
            {
                iController.Dispose();
                iController = null;
            }
        }

        void DisposeExistingWatchers()
        {
            // CompositeDisposable.Clear disposes each contained watcher and leaves the collection
            // empty and reusable.
            roomWatchers.Clear();

            canNext = false;
            canPrev = false;
            iCanStop = false;
            iCanPause = false;
            // Empty rather than null; ShowPlay treats both the same, and CommandPlayback logs it
            // as unknown.
            iTransportState = String.Empty;
            iHasSourceControl = false;

            this.RaiseAllPropertiesChanged();
        }

    }

}
