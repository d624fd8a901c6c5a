/*
 * Presents the pin list: it mirrors the pins manager's state and the model's room into bindable
 * properties and exposes commands for invoking, selecting, deleting, swapping and shuffle-toggling
 * pins. Whenever availability or edit mode changes, SubscribeToManager moves the snapshot watcher
 * between the manager's full snapshot (edit mode) and its sparse snapshot (otherwise). Each
 * snapshot delivered rebuilds a pager and a virtual snapshot, which become this view model's
 * Snapshot. The pinsSelected list is the shared selection state, and every change to it is
 * followed by WhenPinsSelectedChanges so the delete count and command enablement refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

using CyreTro.Os.App;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core.Pins.ViewModels
{
    public class PinsViewModel : SnapshotViewModel<IMediaPreset, NavigationParameters>, IPinsViewModel
    {
        private readonly IPinsManager pinsManager;
        private readonly IPinsController pinsController;
        private readonly IWatchableThread watchableThread;
        /// <summary>
        /// Entries picked by the user, in selection order. An entry may carry a null Pin; delete
        /// skips such entries but swap passes them through to the controller.
        /// </summary>
        private readonly List<PinSwapEntry> pinsSelected;

        /// <summary>
        /// Page and cache sizes handed to each SnapshotPager built in SnapshotChanged.
        /// </summary>
        private const int kPageSize = 20;
        private const int kCacheSize = 20;

        private readonly IDisposable roomWatcher;

        private bool editMode;

        private bool available;
        private bool cloudConnected;
        private bool accountAvailable;

        /// <summary>
        /// Stored counts and maximums are reported only while a Snapshot exists; see the getters
        /// below.
        /// </summary>
        private uint devicePinCount;
        private uint accountPinCount;

        private uint devicePinsMax;
        private uint accountPinsMax;

        private IDisposable watcher;
        private IDisposable pinsWatcher;
        private IDisposable accountPinsAvailableWatcher;

        private bool disposed;

        private SnapshotPager<IMediaPreset> pager;
        private VirtualSnapshot<IMediaPreset> virtualSnapshot;
        private bool hasRoom;
        private string unavailabilityHeader;

        public PinsViewModel(IModel model) : base(model)
        {
            pinsManager = model.PinsManager;
            watchableThread = model.WatchableThread;
            pinsSelected = new List<PinSwapEntry>();
            pinsController = new PinsController(pinsManager);
            // Room presence only affects which unavailability header text is shown.
            roomWatcher = model.Room.CreateWatcher(room =>
            {
               HasRoom = room.Room != null;
            });

            // Properties are set in this order. IsAvailable and EditMode can each resubscribe, so
            // an update that changes both resubscribes twice, and the second pass sees both new
            // values.
            pinsWatcher = pinsManager.State.CreateWatcher(state =>
            {
                IsAvailable = state.Available;
                EditMode = state.EditMode;
                CloudConnected = state.CloudConnected;
                AccountPinsAvailable = state.AccountPinsAvailable;

                // Edit mode watches the full snapshot, so the counts are the maximums. Outside it,
                // the sparse counts are used, matching the sparse snapshot watched in that mode.
                if (EditMode)
                {
                    DevicePinCount = state.CountState.DeviceMax;
                    AccountPinCount = state.CountState.AccountMax;
                }
                else
                {
                    DevicePinCount = state.CountState.DeviceSparse;
                    AccountPinCount = state.CountState.AccountSparse;
                }

                DevicePinsMax = state.CountState.DeviceMax;
                AccountPinsMax = state.CountState.AccountMax;
            });

            CommandSetEditMode = new MvxCommand<bool>((editMode) =>
            {
                pinsManager.SetEditMode(editMode);
            });

            CommandSelectPin = new MvxCommand<IMediaPreset>((preset) =>
            {
                pinsManager.InvokePin(preset);
            });

            CommandIndexSelected = new MvxCommand<PinSwapEntry>((entry) =>
            {
                pinsSelected.Add(entry);
                WhenPinsSelectedChanges();
            });

            // Removes by Index rather than by reference. Every entry with that index is dropped,
            // including duplicates left by selecting the same index more than once.
            CommandIndexDeselected = new MvxCommand<PinSwapEntry>((entry) =>
            {
                pinsSelected.RemoveAll(x => x.Index == entry.Index);
                WhenPinsSelectedChanges();
            });

            CommandDeleteSelected = new MvxCommand(() =>
            {
                // Entries with a null Pin are left out. For example, three selected entries with
                // one empty slot delete two pins. The whole selection is cleared afterwards.
                var notNullPins = pinsSelected.Where(x => x.Pin != null).Select(x => x.Pin);

                pinsController.DeletePins(new List<IMediaPreset>(notNullPins.ToArray()));
                pinsSelected.Clear();
                WhenPinsSelectedChanges();
            }, () => pinsSelected.Any(x=> x.Pin != null));

            // Uses the first two selected entries in selection order. Either may have a null Pin;
            // whether the pair may be swapped is decided by the controller's CanSwap.
            CommandSwapSelected = new MvxCommand(() =>
            {
                Do.Assert(pinsSelected.Count == 2,
                          $"PinsViewModel: swap pins selected count != 2 : {pinsSelected.Count}");

                var peOne = pinsSelected[0];
                var peTwo = pinsSelected[1];
                pinsController.Swap(new PinSwapPayload(peOne.Index, peOne.Pin, peTwo.Index, peTwo.Pin));
                pinsSelected.Clear();
                WhenPinsSelectedChanges();
            }, () =>
            {
                if(pinsSelected.Count != 2)
                {
                    return false;
                }

                var peOne = pinsSelected[0];
                var peTwo = pinsSelected[1];
                var swapPayload = new PinSwapPayload(peOne.Index, peOne.Pin, peTwo.Index, peTwo.Pin);
                return pinsController.CanSwap(swapPayload);
            });

            // The can-execute check rejects a null payload, a null pin and pins the controller
            // cannot shuffle. The body still asserts a non-null pin if Execute is called without
            // that check.
            CommandToggleShuffle = new MvxCommand<PinShuffleTogglePayload>(val =>
            {
                Do.Assert(val.Pin != null, "ToggleShuffle command was given a null pin.");

                pinsController.SetPin(val.Index, val.Pin, val.NewShuffleState);
            }, val => (val != null) && (val.Pin != null) && IsShuffleEnabled(val.Pin));

            // hasRoom starts false. If the room watcher reports no room, SetProperty sees no
            // change and the HasRoom setter never fills the header, so this call makes sure it has
            // text.
            UpdateUnavailabilityHeader();

            AccountPinsFeatureEnabled = Mvx.Resolve<FeatureToggles>().AccountPins;
        }

        public override bool IsRoot => true;

        /// <summary>
        /// Counts only entries with a pin, matching what CommandDeleteSelected would remove.
        /// </summary>
        public int NumberToDelete => pinsSelected.Count(x => x.Pin != null);

        internal IEnumerable<PinSwapEntry> SelectedEntries => pinsSelected;

        public bool AccountPinsFeatureEnabled { get; private set; }

        public bool IsAvailable
        {
            get => available;
            // Only a real change resubscribes, using the current edit mode. Becoming unavailable
            // drops the snapshot watcher without attaching a new one.
            private set
            {
                if (SetProperty(ref available, value))
                {
                    SubscribeToManager(EditMode, value);
                }
            }
        }

        public bool HasRoom
        {
            get => hasRoom;
            private set
            {
                if (SetProperty(ref hasRoom, value))
                {
                    UpdateUnavailabilityHeader();
                }
            }
        }

        private void UpdateUnavailabilityHeader()
        {
            var textProvider = Mvx.Resolve<ILocalisedTextProvider>();

            // With a room present, the feature is reported as not supported; without one, the
            // no-room text is used.
            UnavailabilityHeader = HasRoom ?
                textProvider.Text("pins_unavailable_header_not_supported", "PinsViewModel ~~ Unavailability Header") :
                textProvider.Text("pins_unavailable_header_no_room", "PinsViewModel ~~ Unavailability Header");
        }

        public string UnavailabilityHeader
        {
            get => unavailabilityHeader;
            private set
            {
                SetProperty(ref unavailabilityHeader, value);
            }
        }

        /// <summary>
        /// Resolved on every read. The header, by contrast, is stored and refreshed only when
        /// HasRoom changes.
        /// </summary>
        public string UnavailabilityMessage => Mvx.Resolve<ILocalisedTextProvider>()
                                             .Text("pins_unavailable_message_not_supported", 
                                                   "PinsViewModel ~~ Unavailability Message");            

        public bool AccountPinsAvailable
        {
            get => accountAvailable;
            private set
            {
                SetProperty(ref accountAvailable, value);
            }
        }

        public bool CloudConnected
        {
            get => cloudConnected;
            private set
            {
                SetProperty(ref cloudConnected, value);
            }
        }

        public bool EditMode
        {
            get => editMode;
            private set
            {
                if (SetProperty(ref editMode, value))
                {
                    SubscribeToManager(value, IsAvailable);
                }
            }
        }

        public uint DevicePinCount
        {
            // Reads 0 until a Snapshot is set, even if the state watcher has already stored a
            // count. SnapshotChanged raises change notifications for all four counts once the
            // snapshot is installed.
            get
            {
                if (Snapshot != null)
                {
                    return devicePinCount;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                SetProperty(ref devicePinCount, value);
            }
        }

        public uint DevicePinsMax
        {
            get
            {
                if(Snapshot != null)
                {
                    return devicePinsMax;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                SetProperty(ref devicePinsMax, value);
            }
        }

        public uint AccountPinsMax
        {
            get
            {
                if (Snapshot != null)
                {
                    return accountPinsMax;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                SetProperty(ref accountPinsMax, value);
            }
        }

        public uint AccountPinCount
        {
            get
            {
                if (Snapshot != null)
                {
                    return accountPinCount;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                SetProperty(ref accountPinCount, value);
            }
        }

        public IMvxCommand<bool> CommandSetEditMode { get; private set; }

        public IMvxCommand<IMediaPreset> CommandSelectPin { get; private set; }
        public IMvxCommand<PinSwapEntry> CommandIndexSelected { get; private set; }
        public IMvxCommand<PinSwapEntry> CommandIndexDeselected { get; private set; }
        public IMvxCommand CommandDeleteSelected { get; private set; }

        public IMvxCommand CommandSwapSelected { get; private set; }

        public IMvxCommand<PinShuffleTogglePayload> CommandToggleShuffle { get; private set; }

        /// <summary>
        /// Delegates to the controller; also used by CommandToggleShuffle's can-execute check.
        /// </summary>
        public bool IsShuffleEnabled(IMediaPreset pin)
        {
            return pinsController.CanShuffle(pin);
        }

        /// <summary>
        /// Makes bound views re-read NumberToDelete and re-evaluate whether delete and swap can
        /// run.
        /// </summary>
        private void WhenPinsSelectedChanges()
        {
            RaisePropertyChanged(() => NumberToDelete);
            // The state watcher in the constructor runs this before the commands exist.
            CommandDeleteSelected?.RaiseCanExecuteChanged();
            CommandSwapSelected?.RaiseCanExecuteChanged();
        }

        private void SubscribeToManager(bool isEditMode, bool isAvailable)
        {
            // The previous watcher is released first, so at most one snapshot watcher is live at a
            // time.
            watcher?.Dispose();
            watcher = null;

            if(isAvailable)
            {
                if (isEditMode)
                {
                    // Entering edit mode while available starts with an empty selection.
                    pinsSelected.Clear();
                    WhenPinsSelectedChanges();

                    // Edit Mode requires the whole snapshot.
                    watcher = pinsManager.Snapshot.CreateWatcher(SnapshotChanged);                    
                }
                else
                {
                    // When in non-edit mode only have the SnapshotSparse.
                    watcher = pinsManager.SnapshotSparse.CreateWatcher(SnapshotChanged);
                }
            }
        }

        private void SnapshotChanged(IWatchableSnapshot<IMediaPreset> snapshot)
        {
            // Each new snapshot starts with an empty selection, so stored entries never span two
            // snapshots.
            pinsSelected.Clear();
            WhenPinsSelectedChanges();             

            // The virtual snapshot is built over the pager and is disposed before it. Both are
            // rebuilt on every delivery.
            virtualSnapshot?.Dispose();
            pager?.Dispose();
            // The null-item callback asserts and then returns null.
            pager = new SnapshotPager<IMediaPreset>(iModel.WatchableThread, snapshot,
                                                     kPageSize, kCacheSize,
                                                     () =>
                                                     {
                                                         Do.Assert(false, "PinsViewModel: snapshot pager was given a null preset");
                                                         return null;
                                                     }, _ =>
                                                     { });

            virtualSnapshot = new VirtualSnapshot<IMediaPreset>(iModel.WatchableThread, pager, iModel.Log, _ =>
            { });

            // Installs the virtual snapshot through the base class. The count properties are
            // raised afterwards because their getters return 0 while Snapshot is null.
            UpdateSnapshot(virtualSnapshot, null);

            RaisePropertyChanged(() => DevicePinCount);

            RaisePropertyChanged(() => AccountPinCount);

            RaisePropertyChanged(() => DevicePinsMax);

            RaisePropertyChanged(() => AccountPinsMax);
        }


        protected override void Dispose(bool disposing)
        {
            // The disposed flag releases these resources only once across repeated calls, while
            // base.Dispose still runs every time.
            if (disposing && !disposed)
            {
                disposed = true;
                // Same order as SnapshotChanged: the virtual snapshot is released before the pager
                // it wraps.
                virtualSnapshot?.Dispose();
                virtualSnapshot = null;

                pager?.Dispose();
                pager = null;

                watcher?.Dispose();

                pinsWatcher.Dispose();
                accountPinsAvailableWatcher?.Dispose();
                accountPinsAvailableWatcher = null;
                // The controller is created in the constructor, so it is disposed here alongside
                // the room and state watchers.
                pinsController?.Dispose();
                roomWatcher.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
