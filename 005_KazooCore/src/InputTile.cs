/*
 * Turns a media preset into an input tile and, through four internal watcher classes, turns a
 * watchable room into plain watchable outputs: a Spotify preset and name, a sorted list of input
 * presets, and source enabled flags and names. Each watcher subscribes to the room watchable. On
 * every room change it first disposes the chain of child watchers built for the previous room. If
 * a room is present it builds a standard room watcher and subscribes to its Enabled and other
 * watchables, copying their values into outputs created on the given thread. If no room is present
 * it resets the outputs to defaults, and Dispose takes the child chain down before the room
 * subscription and the outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Timers;

using CyreTro.Os.App;
using MvvmCross.Platform;
using MvvmCross.Core.ViewModels;
using MvvmCross.Plugins.Messenger;
using Kazoo.Core;
using ohLog;
using Kazoo.Core.Pins;

namespace Kazoo.Core
{
    /// <summary>
    /// Tile for one preset: its id is "Preset." plus the preset index, and the two title arguments
    /// passed to the base both come from the preset's audio title tag.
    /// </summary>
    public class InputTile : Tile, IPresetTile
    {
        private readonly IMediaPreset iPreset;
        /// <summary>
        /// Supplies the pin command and its visibility, and is owned and disposed by this tile.
        /// </summary>
        private readonly PinnableMediaPresetItem pinnable;
        /// <summary>
        /// Makes the unhooking and disposal of the pinnable happen at most once, however often
        /// Dispose runs.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// GetId and GetTitle must be static because they run in the base constructor call, before
        /// any instance field is set; a preset with Index 3 gets the id "Preset.3".
        /// </summary>
        public InputTile(IWatchableThread aThread, IMediaPreset aPreset, ITagManager aTagManager, ILog aLog, IPinsManager pinsManager)
            :base(aThread, GetId(aPreset), GetTitle(aTagManager, aPreset), GetTitle(aTagManager, aPreset), string.Empty, ETileType.EInput, aLog)
        {
            iPreset = aPreset;
            // Callback handed to the pinnable: it navigates to the pins selection view for the
            // given preset, then publishes a MessageTileSet from this tile with a null argument.
            pinnable = new PinnableMediaPresetItem(aPreset, pinsManager, preset =>
            {
                Mvx.Resolve<IModel>().NavigationController.ShowViewModel<Kazoo.Core.Common.ViewModels.Actions.PinsSelectionViewModel, Kazoo.Core.Common.ViewModels.Actions.PinsSelectionViewModelParams>(new Kazoo.Core.Common.ViewModels.Actions.PinsSelectionViewModelParams(preset));
                Mvx.Resolve<IMvxMessenger>().Publish(new MessageTileSet(this, null));
            });
            // Detached in Dispose before the pinnable itself is disposed.
            pinnable.PropertyChanged += Pinnable_PropertyChanged;
        }

        private void Pinnable_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Re-raised under the same name, so bindings to ShowCommandPin or CommandPin on this
            // tile refresh when the pinnable raises those names.
            RaisePropertyChanged(e.PropertyName);
        }

        static private string GetTitle(ITagManager aTagManager, IMediaPreset aPreset)
        {
            // A missing title tag gives null through the null-conditional, so the title falls back
            // to "unknown".
            string title = aPreset[aTagManager.Audio.Title]?.Value ?? "unknown";
            return title;
        }

        static private string GetId(IMediaPreset aPreset)
        {
            return "Preset." + aPreset.Index;
        }

        public void Play()
        {
            iPreset.Play();
        }

        public bool Playing
        {
            get { return iPreset.Playing; }
        }

        protected override void Dispose(bool disposing)
        {
            // The work runs only on an explicit dispose (disposing true) and only the first time;
            // the base is still called on every call.
            if (disposing && !disposed)
            {
                disposed = true;
                pinnable.PropertyChanged -= Pinnable_PropertyChanged;
                pinnable.Dispose();
            }
            base.Dispose(disposing);
        }

        public bool ShowCommandPin
        {
            get
            {
                return pinnable.ShowCommandPin;
            }
        }

        public IMvxCommand CommandPin
        {
            get
            {
                return pinnable.CommandPin;
            }
        }
    }

    /// <summary>
    /// Exposes the preset and the name of a room's Spotify source as watchables, keeping a nested
    /// chain of room, enabled, source and preset watchers.
    /// </summary>
    internal sealed class SpotifyWatcher : IDisposable
    {
        /// <summary>
        /// Starts as an empty NullableMediaPreset and is set back to empty when the room goes away
        /// or the source is disabled.
        /// </summary>
        private readonly Watchable<INullableMediaPreset> iWatchablePreset;
        private readonly Watchable<string> iWatchableName;
        private readonly IDisposable iWatcherRoom;

        /// <summary>
        /// The four fields below form the chain rebuilt as the room, enabled state or source
        /// changes; each is nulled after disposal so later teardown can skip it.
        /// </summary>
        private IDisposable sourceWatcher;
        private Adapters.SourceMediaPresetWatcher presetWatcher;
        private IDisposable presetWatcherWatcher;
        private IDisposable iNameWatcher;
        private IDisposable enabledWatcher;
        private StandardRoomWatcherSpotify iStandardRoomWatcher;

        public SpotifyWatcher(IWatchableThread aThread, IWatchable<IModelRoom> aRoom, ILog aLog)
        {
            iWatchablePreset = new Watchable<INullableMediaPreset>(aThread, "watchablehasinputs", new NullableMediaPreset());
            iWatchableName = new Watchable<string>(aThread, "watchablename", string.Empty);
            iWatcherRoom = aRoom.CreateWatcher(r =>
            {
                // Drops everything built for the previous room, so only one chain exists at a
                // time.
                DisposeStandardRoomWatcher();
                if (r.Room != null)
                {
                    iStandardRoomWatcher = new StandardRoomWatcherSpotify(r.Room, aLog);
                    // Every change of Enabled first clears the source and preset watchers,
                    // disposing each subscription before the adapter it watches.
                    enabledWatcher = iStandardRoomWatcher.Enabled.CreateWatcher(enabled =>
                    {
                        sourceWatcher?.Dispose();
                        sourceWatcher = null;

                        presetWatcherWatcher?.Dispose();
                        presetWatcherWatcher = null;

                        presetWatcher?.Dispose();
                        presetWatcher = null;

                        if (enabled)
                        {
                            // Every source change replaces the preset adapter with one for the new
                            // source.
                            sourceWatcher = iStandardRoomWatcher.Source.CreateWatcher(source =>
                            {
                                presetWatcherWatcher?.Dispose();
                                presetWatcherWatcher = null;

                                presetWatcher?.Dispose();
                                presetWatcher = null;

                                presetWatcher = new Adapters.SourceMediaPresetWatcher(aThread, source);

                                // Each preset from the adapter is wrapped in a NullableMediaPreset
                                // before being published.
                                presetWatcherWatcher = presetWatcher.Preset.CreateWatcher(p =>
                                {
                                    iWatchablePreset.Update(new NullableMediaPreset(p));
                                });
                            });
                        }
                        else
                        {
                            presetWatcherWatcher?.Dispose();
                            presetWatcher?.Dispose();

                            // A disabled source publishes an empty preset in place of the last
                            // one.
                            iWatchablePreset.Update(new NullableMediaPreset());
                        }
                    });
                    // The name is followed whether or not the source is enabled.
                    iNameWatcher = iStandardRoomWatcher.Name.CreateWatcher(name =>
                    {
                        iWatchableName.Update(name);
                    });
                }
                else
                {
                    iWatchablePreset.Update(new NullableMediaPreset());
                }
            });
        }

        public IWatchable<INullableMediaPreset> SourcePreset
        {
            get { return iWatchablePreset; }
        }

        public IWatchable<string> Name
        {
            get { return iWatchableName; }
        }

        /// <summary>
        /// Disposes from the outside in: the Enabled subscription goes first so it cannot build a
        /// new source watcher during teardown, and the room watcher that all the others subscribe
        /// to goes last.
        /// </summary>
        void DisposeStandardRoomWatcher()
        {
            enabledWatcher?.Dispose();
            enabledWatcher = null;

            sourceWatcher?.Dispose();
            sourceWatcher = null;

            presetWatcherWatcher?.Dispose();
            presetWatcherWatcher = null;

            presetWatcher?.Dispose();
            presetWatcher = null;

            iNameWatcher?.Dispose();
            iNameWatcher = null;

            iStandardRoomWatcher?.Dispose();
            iStandardRoomWatcher = null;
        }

        public void Dispose()
        {
            // The child chain is removed before the outputs are disposed, so no subscription that
            // writes into them remains.
            DisposeStandardRoomWatcher();

            iWatcherRoom.Dispose();
            iWatchablePreset.Dispose();
            iWatchableName.Dispose();
        }
    }

    /// <summary>
    /// Publishes the room's input presets, sorted by preset index, and whether there are any.
    /// </summary>
    internal sealed class RoomInputs : IDisposable
    {
        private readonly Watchable<bool> iWatchableHasInputs;
        private readonly WatchableOrdered<IMediaPreset> iWatchableInputs;
        private readonly IDisposable iWatcherRoom;

        private StandardRoomWatcherExternal iStandardRoomWatcher;
        private IDisposable iEnabledWatcher;
        private Adapters.ObservableSourceMediaPresets presetsObservable;
        private IDisposable presetsObserver;

        /// <summary>
        /// getSources picks which source list of the room watcher is turned into presets.
        /// </summary>
        public RoomInputs(IWatchableThread aThread, IWatchable<IModelRoom> aRoom, ILog aLog, Func<StandardRoomWatcherExternal, IWatchable<IEnumerable<ITopologySource>>> getSources)
        {
            iWatchableHasInputs = new Watchable<bool>(aThread, "watchablehasinputs", false);
            iWatchableInputs = new WatchableOrdered<IMediaPreset>(aThread);
            iWatcherRoom = aRoom.CreateWatcher(r =>
            {
                DisposeStandardRoomWatcher();
                if (r.Room != null)
                {
                    // Built as the external watcher with disc, net aux and UPnP AV sources; the
                    // cast below reaches its Enabled watchable.
                    iStandardRoomWatcher = new StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv(r.Room, aLog);
                    iEnabledWatcher = ((StandardRoomWatcher)iStandardRoomWatcher).Enabled.CreateWatcher(enabled =>
                    {
                        // Every change of Enabled discards the previous presets observable before
                        // deciding anything.
                        DisposePresetsObservable();
                        if (enabled)
                        {
                            IWatchable<IEnumerable<ITopologySource>> sources = getSources(iStandardRoomWatcher);
                            presetsObservable = new Adapters.ObservableSourceMediaPresets(aThread, sources);
                            // Each emission rebuilds the list from scratch; presets with indices
                            // 7, 2 and 5 are added as 2 at position 0, 5 at 1 and 7 at 2.
                            presetsObserver = presetsObservable.Presets.Subscribe(presets =>
                            {
                                // HasInputs is updated before the list is cleared and refilled.
                                iWatchableHasInputs.Update(presets.Any());
                                iWatchableInputs.Clear();
                                uint offset = 0;
                                foreach (var preset in presets.OrderBy(p => p.Index))
                                {
                                    iWatchableInputs.Add(preset, offset++);
                                }
                            });
                        }
                        else
                        {
                            iWatchableHasInputs.Update(false);
                            iWatchableInputs.Clear();
                        }
                    });
                }
                else
                {
                    iWatchableHasInputs.Update(false);
                    iWatchableInputs.Clear();
                }
            });
        }

        /// <summary>
        /// The subscription is disposed before the observable it listens to.
        /// </summary>
        private void DisposePresetsObservable()
        {
            presetsObserver?.Dispose();
            presetsObserver = null;

            presetsObservable?.Dispose();
            presetsObservable = null;
        }

        public IWatchable<bool> HasInputs
        {
            get { return iWatchableHasInputs; }
        }

        public IWatchableOrdered<IMediaPreset> Inputs
        {
            get { return iWatchableInputs; }
        }

        void DisposeStandardRoomWatcher()
        {
            DisposePresetsObservable();

            if(iEnabledWatcher != null)
            {
                iEnabledWatcher.Dispose();
                iEnabledWatcher = null;
            }
            if(iStandardRoomWatcher != null)
            {
                iStandardRoomWatcher.Dispose();
                iStandardRoomWatcher = null;
            }
        }

        public void Dispose()
        {
            DisposeStandardRoomWatcher();

            iWatcherRoom.Dispose();
            iWatchableHasInputs.Dispose();
            iWatchableInputs.Dispose();
        }
    }

    /// <summary>
    /// Mirrors the Enabled state of a room watcher made by the caller's factory, and is false while
    /// there is no room.
    /// </summary>
    internal sealed class SourceEnabledWatcher : IDisposable
    {
        private readonly Watchable<bool> iWatchableEnabled;
        private readonly IDisposable iWatcherRoom;
        private StandardRoomWatcher iStandardRoomWatcher;
        private IDisposable iWatcherEnabled;

        /// <summary>
        /// aCreateWatcher decides which kind of standard room watcher, and so which source, is
        /// watched.
        /// </summary>
        public SourceEnabledWatcher(IWatchableThread aThread, IWatchable<IModelRoom> aRoom, Func<IStandardRoom, StandardRoomWatcher> aCreateWatcher)
        {
            iWatchableEnabled = new Watchable<bool>(aThread, "watchablesourceenabled", false);
            iWatcherRoom = aRoom.CreateWatcher(r =>
            {
                // The previous room's watcher and its subscription are dropped before a new room
                // is looked at.
                DisposeChildWatchers();
                if (r.Room != null)
                {
                    iStandardRoomWatcher = aCreateWatcher(r.Room);
                    iWatcherEnabled = iStandardRoomWatcher.Enabled.CreateWatcher(enabled => iWatchableEnabled.Update(enabled));
                }
                else
                {
                    iWatchableEnabled.Update(false);
                }
            });
        }

        public IWatchable<bool> Enabled
        {
            get { return iWatchableEnabled; }
        }

        void DisposeChildWatchers()
        {
            if(iWatcherEnabled != null)
            {
                iWatcherEnabled.Dispose();
                iWatcherEnabled = null;
            }
            if(iStandardRoomWatcher != null)
            {
                iStandardRoomWatcher.Dispose();
                iStandardRoomWatcher = null;
            }
        }

        public void Dispose()
        {
            DisposeChildWatchers();
            iWatcherRoom.Dispose();
            iWatchableEnabled.Dispose();
        }
    }

    /// <summary>
    /// Same pattern as SourceEnabledWatcher, and it also mirrors the watcher's Name.
    /// </summary>
    internal sealed class SourceEnabledWatcherRadio : IDisposable
    {
        private readonly Watchable<string> iWatchableName;
        private readonly Watchable<bool> iWatchableEnabled;
        private readonly IDisposable iWatcherRoom;
        private StandardRoomWatcherRadio iStandardRoomWatcher;
        private IDisposable iWatcherName;
        private IDisposable iWatcherEnabled;

        public SourceEnabledWatcherRadio(IWatchableThread aThread, IWatchable<IModelRoom> aRoom, Func<IStandardRoom, StandardRoomWatcherRadio> aCreateWatcher)
        {
            iWatchableName = new Watchable<string>(aThread, "watchablesourcename", string.Empty);
            iWatchableEnabled = new Watchable<bool>(aThread, "watchablesourceenabled", false);
            iWatcherRoom = aRoom.CreateWatcher(r =>
            {
                DisposeChildWatchers();
                if (r.Room != null)
                {
                    iStandardRoomWatcher = aCreateWatcher(r.Room);
                    iWatcherEnabled = iStandardRoomWatcher.Enabled.CreateWatcher(enabled => iWatchableEnabled.Update(enabled));
                    iWatcherName = iStandardRoomWatcher.Name.CreateWatcher(name => iWatchableName.Update(name));
                }
                else
                {
                    iWatchableEnabled.Update(false);
                }
            });
        }

        public IWatchable<bool> Enabled
        {
            get { return iWatchableEnabled; }
        }

        public IWatchable<string> Name
        {
            get { return iWatchableName; }
        }

        /// <summary>
        /// Both subscriptions are disposed before the room watcher they listen to.
        /// </summary>
        void DisposeChildWatchers()
        {
            if(iWatcherName != null)
            {
                iWatcherName.Dispose();
                iWatcherName = null;
            }
            if(iWatcherEnabled != null)
            {
                iWatcherEnabled.Dispose();
                iWatcherEnabled = null;
            }
            if(iStandardRoomWatcher != null)
            {
                iStandardRoomWatcher.Dispose();
                iStandardRoomWatcher = null;
            }
        }

        public void Dispose()
        {
            DisposeChildWatchers();
            iWatcherRoom.Dispose();
            iWatchableName.Dispose();
            iWatchableEnabled.Dispose();
        }
    }
}
