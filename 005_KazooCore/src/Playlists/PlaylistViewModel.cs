/*
 * Shows the music playlist of the selected room as a list grouped by album, and turns user
 * commands into playlist edits and shuffle or repeat changes. A room watcher calls UpdateRoom,
 * which builds a StandardRoomWatcherMusic. Once that watcher reports enabled, UpdateRoom attaches
 * watchers for shuffle, repeat, the current info index and two snapshot watchers. Display
 * snapshots go through a ModeratorMaxRate built with a one-second interval and are then applied on
 * the model's watchable thread, where iSnapshot is refilled and the Snapshot getter regroups it
 * into playlist items. Reorder and delete first read the affected presets one track at a time from
 * the edit snapshot and then call the playlist writer, keeping IsBusy raised until a snapshot
 * refresh or a failed write clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;
using StreamingService;

namespace Kazoo.Core.Playlists
{
    /// <summary>
    /// Depends on the IModel for the room, the tag manager, the watchable thread, the log, and the
    /// favourites and playlist managers. Views get the grouped list by reading Snapshot or
    /// PlaylistSnapshot after those properties raise a change.
    /// </summary>
    public class PlaylistViewModel : NavigableViewModel<MediaEndpointNavigationParameters>, IPlaylistViewModel, IDisposable, IModalViewModel
    {
        /// <summary>
        /// Interval in milliseconds handed to the snapshot moderator. Snapshot signals reach the
        /// refresh code only through that moderator, never directly.
        /// </summary>
        const int kPlaylistUpdateIntervalMs = 1000;

        /// <summary>
        /// Music watcher for the current room. It is replaced on every room change and released by
        /// DisposeExistingReader.
        /// </summary>
        private StandardRoomWatcherMusic iRoomWatcherMusic;
        /// <summary>
        /// Mirrors the watcher's last Enabled report. The shuffle, repeat, delete and delete-all
        /// commands do nothing while it is false.
        /// </summary>
        private bool iRoomWatcherMusicEnabled;
        private IDisposable iEnabledWatcher;
        private IDisposable iInfoCurrentIndexWatcher;
        /// <summary>
        /// Row in iPlaylistItems of the playing track, or -1 when the room reports no current
        /// index. Only RefreshSelectedIndex raises a change for it.
        /// </summary>
        private int iSelectedIndex;
        private IDisposable iShuffleWatcher;
        private bool iShuffle;
        private IDisposable iRepeatWatcher;
        private bool iRepeat;
        private IModel iModel;
        private IDisposable iSnapshotWatcher;
        private IDisposable iEditSnapshotWatcher;
        private bool iIsEmpty;
        private bool iLoading;
        /// <summary>
        /// Flat list of presets from the last snapshot read, in playlist order. It is the source
        /// both for grouping and for saving.
        /// </summary>
        private IList<IMediaPreset> iSnapshot;
        /// <summary>
        /// Grouped items built by the last read of Snapshot. Reorder indexes into it by Position.
        /// </summary>
        private IList<IPlaylistItem> iPlaylistItems;
        /// <summary>
        /// Preset items from the last grouping. They are disposed before every rebuild and on
        /// teardown.
        /// </summary>
        private IList<IMediaPresetItem> iMediaPresetItems;
        private IDisposable iRoomWatcher;
        private IStandardPlaylistWriter iPlaylistWriter;
        private string iName;
        /// <summary>
        /// Zero-based index of the playing track as the room reports it. Playlist items carry
        /// one-based Track numbers, so the two differ by one.
        /// </summary>
        private int iCurrentInfoIndex;
        private IModerator iSnapshotModerator;
        /// <summary>
        /// Latest snapshot delivered to the display watcher. Each moderated refresh reads it in
        /// full.
        /// </summary>
        private IWatchableSnapshot<IMediaPreset> iWatchableSnapshot;
        private bool disposed;
        /// <summary>
        /// Group data copied from the last album grouping. All three lists are set to null when the
        /// snapshot is empty.
        /// </summary>
        private List<string> iGroupHeaders;
        private List<int> iIndexByGroup;
        private List<int> iGroupByIndex;
        private readonly ITagManager iTagManager;
        /// <summary>
        /// Latest snapshot from the second watcher. It is used only to look up single presets
        /// before a reorder or delete.
        /// </summary>
        private IWatchableSnapshot<IMediaPreset> iEditWatchableSnapshot;

        public PlaylistViewModel(IModel aModel)
        {
            iModel = aModel;
            iTagManager = iModel.TagManager;

            // The list starts empty and IsEmpty starts true, so CanEdit stays false until a
            // non-empty snapshot has been read.
            iSnapshot = new List<IMediaPreset>();
            iMediaPresetItems = new List<IMediaPresetItem>();
            iRoomWatcher = aModel.Room.CreateWatcher(UpdateRoom);
            iIsEmpty = true;

            InitModeratedSnapshotUpdates();
        }

        private void InitModeratedSnapshotUpdates()
        {
            // Each CreateSnapshot signal goes through the moderator. Its callback moves onto the
            // watchable thread so the reads and property notifications below happen there, and the
            // disposed check drops refreshes that arrive after Dispose.
            iSnapshotModerator = new ModeratorMaxRate(kPlaylistUpdateIntervalMs, () =>
            {
                iModel.WatchableThread.Schedule(() =>
                {
                    if (!disposed)
                    {
                        iModel.Log.Write("DS Playlist snapshot changed");
                        // A missing snapshot counts as empty, as does one with a Total of zero.
                        IsEmpty = iWatchableSnapshot == null || iWatchableSnapshot.Total == 0;
                        RaisePropertyChanged(() => IsEmpty);

                        if (!IsEmpty)
                        {
                            // Reads every entry from offset 0 to Total in one request. The
                            // callback replaces iSnapshot as a whole instead of merging into it.
                            iWatchableSnapshot.Read(0, iWatchableSnapshot.Total, (snapshotData) =>
                            {
                                iSnapshot.Clear();
                                foreach (IMediaPreset mediaPreset in snapshotData.Data)
                                {
                                    iSnapshot.Add(mediaPreset);
                                }

                                HideLoading();

                                // Raising Snapshot makes a bound view call the getter, which
                                // regroups iSnapshot. PlaylistSnapshot is raised too, for views
                                // bound to that alias.
                                RaisePropertyChanged(() => Snapshot);
                                RaisePropertyChanged(() => PlaylistSnapshot);
                                // IsBusy is cleared here, in the empty branch and when a reorder
                                // or delete fails. A reorder or delete otherwise stays busy until
                                // the next moderated snapshot update arrives.
                                IsBusy = false;
                                RaisePropertyChanged(() => IsBusy);
                                // If a view reread Snapshot in response, iPlaylistItems now holds
                                // the new grouping, and the highlighted row is matched against
                                // those positions.
                                RefreshSelectedIndex();
                            });
                        }
                        else
                        {
                            // The empty branch also clears IsBusy, so deleting every track still
                            // ends the busy state through this path.
                            iSnapshot.Clear();
                            HideLoading();
                            RaisePropertyChanged(() => Snapshot);
                            RaisePropertyChanged(() => PlaylistSnapshot);
                            IsBusy = false;
                            RaisePropertyChanged(() => IsBusy);
                        }
                    }
                });
            });
        }

        public IMediaEndpointFavouritesManager MediaEndpointFavouritesManager
        {
            get { return iModel.FavouritesManager; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything, and the disposed flag turns a second call
        /// into a no-op. The moderator is released before the watchers that signal it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!disposed)
                {
                    disposed = true;

                    iSnapshotModerator.Dispose();
                    DisposeExistingWatchers();
                    DisposeExistingReader();
                    DisposeMediaPresetItems();

                    if (iRoomWatcherMusic != null)
                    {
                        iRoomWatcherMusic.Dispose();
                        iRoomWatcherMusic = null;
                        iRoomWatcherMusicEnabled = false;
                    }

                    // The room watcher created in the constructor, which is what calls UpdateRoom,
                    // is released last.
                    iRoomWatcher.Dispose();
                }
            }
        }

        /// <summary>
        /// The setter also raises CanEdit, which is derived from IsEmpty. Callers raise IsEmpty
        /// themselves.
        /// </summary>
        public bool IsEmpty
        {
            get { return iIsEmpty; }

            private set
            {
                iIsEmpty = value;
                RaisePropertyChanged(() => CanEdit);
            }
        }

        /// <summary>
        /// True from each Enabled report until the next snapshot refresh, or until the room reports
        /// disabled.
        /// </summary>
        public bool Loading
        {
            get { return iLoading; }
        }

        public string Room { get; private set; }

        /// <summary>
        /// Every change re-evaluates CanSave, so an empty name disables saving.
        /// </summary>
        public string PlaylistName
        {
            get { return iName; }

            set
            {
                iName = value;
                RaisePropertyChanged(() => CanSave);
            }
        }

        public bool CanSave
        {
            get { return !string.IsNullOrEmpty(PlaylistName); }
        }

        public bool CanEdit
        {
            get { return !IsEmpty; }
        }

        // This is purely for testing purposes.
        internal IList<IMediaPreset> MediaPresetList
        {
            set { iSnapshot = value; }
        }

        /// <summary>
        /// Alias of Snapshot, so each read also rebuilds the grouping and disposes the previous
        /// items.
        /// </summary>
        public IList<IPlaylistItem> PlaylistSnapshot
        {
            get { return Snapshot; }
        }

        /// <summary>
        /// Album key for grouping: AlbumTitle if present, otherwise Album, otherwise the empty
        /// string.
        /// </summary>
        private string GetAlbum(IMediaPreset aPreset)
        {
            var title = aPreset[iTagManager.Audio.AlbumTitle] ?? aPreset[iTagManager.Audio.Album];
            if (title == null)
            {
                return string.Empty;
            }
            return title.Value;
        }

        /// <summary>
        /// Artist for grouping: Artist first, then AlbumArtist, then Composer, otherwise the empty
        /// string.
        /// </summary>
        private string GetArtist(IMediaPreset aPreset)
        {
            var artist = aPreset[iTagManager.Audio.Artist] ??
                aPreset[iTagManager.Audio.AlbumArtist] ??
                aPreset[iTagManager.Audio.Composer];
            if (artist == null)
            {
                return string.Empty;
            }
            return artist.Value;
        }

        /// <summary>
        /// Every read rebuilds the grouped view. It disposes the items from the previous read,
        /// groups iSnapshot by album and artist, maps each grouped entry to an item, and replaces
        /// iPlaylistItems and the three group lists, so the getter has side effects.
        /// </summary>
        public IList<IPlaylistItem> Snapshot
        {
            get
            {
                DisposeMediaPresetItems();

                // For an empty snapshot the group lists become null rather than empty, so readers
                // of GroupHeaders, GroupByIndex and IndexByGroup must handle null.
                if (iSnapshot.Count == 0)
                {
                    iGroupHeaders = null;
                    iIndexByGroup = null;
                    iGroupByIndex = null;
                    return new List<IPlaylistItem>();
                }

                var grouping = new PlaylistGroupingByAlbum<IMediaPreset>(iSnapshot, GetAlbum, GetArtist);

                // A header with no children becomes a single track. A header with children becomes
                // an album item that lists its child presets. A child becomes a track that holds
                // its header's preset. playGroupIndex is the entry's group as reported by the
                // grouping.
                IEnumerable<IPlaylistItem> list = grouping.GroupedItems.Select<IGroupedPlaylistItem<IMediaPreset>, IPlaylistItem>(itm =>
                {
                    int playGroupIndex = grouping.GroupIndexOf(itm);

                    var parent = itm as IGroupedPlaylistParentItem<IMediaPreset>;
                    if (parent != null)
                    {
                        if (parent.Children.Count() == 0)
                        {
                            // Position is the grouping's index for the entry. Reorder later uses
                            // it to index iPlaylistItems.
                            return new PlaylistPresetSingleTrack(this, parent.Item, playGroupIndex) { Position = (uint)parent.Index };
                        }
                        else
                        {
                            return new PlaylistPresetAlbum(this, parent.Item, iTagManager, GetAlbum(parent.Item), playGroupIndex, false)
                            {
                                Position = (uint)parent.Index,
                                IsCompilation = grouping.CompilationHeaderItems.Contains(parent),
                                Tracks = parent.Children.Select(c => c.Item).ToList()
                            };
                        }
                    }

                    var child = itm as IGroupedPlaylistChildItem<IMediaPreset>;
                    // Any entry that is not a header has to be a child. The assert stops there if
                    // the grouping yields anything else.
                    Do.Assert(child != null);
                    parent = child.Parent;

                    return new PlaylistPresetTrack(this, itm.Item, playGroupIndex, parent.Item)
                    {
                        Position = (uint)child.Index,
                        IsCompilation = grouping.CompilationHeaderItems.Contains(parent)
                    };
                });

                // ToList runs the lazy Select once, so each item is created a single time and the
                // same instances are filtered below and returned.
                iPlaylistItems = list.ToList();
                // Only items implementing IMediaPresetItem are kept, so they can be disposed on
                // the next rebuild.
                iMediaPresetItems = iPlaylistItems.OfType<IMediaPresetItem>().ToList();
                iIndexByGroup = grouping.IndexByGroup.ToList();
                iGroupHeaders = grouping.AlbumNames.ToList();
                iGroupByIndex = grouping.GroupByIndex.ToList();

                // The selection is recomputed here because row positions may have shifted with the
                // new grouping.
                RefreshSelectedIndex();
                return iPlaylistItems;
            }
        }

        public List<string> GroupHeaders
        {
            get { return iGroupHeaders; }
        }

        public List<int> GroupByIndex
        {
            get { return iGroupByIndex; }
        }

        public List<int> IndexByGroup
        {
            get { return iIndexByGroup; }
        }

        /// <summary>
        /// The setter stores the value without raising a change. Only RefreshSelectedIndex notifies
        /// the view.
        /// </summary>
        public int SelectedIndex
        {
            get { return iSelectedIndex; }

            set
            {
                iSelectedIndex = value;
            }
        }

        public bool Repeat
        {
            get { return iRepeat; } 
        }

        public bool Shuffle
        {
            get { return iShuffle; }
        }

        public bool ShowSaveDialog { get; private set; }

        public bool IsBusy { get; private set; }

        /// <summary>
        /// Each read returns a new command. Running it plays the given item directly, without
        /// checking whether the room is enabled.
        /// </summary>
        public ICommand CommandSet
        {
            get
            {
                return new MvxCommand<PlaylistMediaPresetItem>(p =>
                {
                    p.Play();
                });
            }
        }

        /// <summary>
        /// Flips the dialog and always clears the name, so both opening and closing start with an
        /// empty name and CanSave false.
        /// </summary>
        public ICommand CommandToggleSaveDialog
        {
            get
            {
                return new MvxCommand(() =>
                {
                    ShowSaveDialog = !ShowSaveDialog;
                    PlaylistName = string.Empty;
                    RaisePropertyChanged(() => PlaylistName);
                    RaisePropertyChanged(() => ShowSaveDialog);
                });
            }
        }

        /// <summary>
        /// Saves the whole current snapshot as a new playlist through the model's playlist manager.
        /// The outcome is reported through the messenger.
        /// </summary>
        public ICommand CommandSave
        {
            get
            {
                return new MvxCommand(() =>
                {
                    var messenger = Mvx.Resolve<IMvxMessenger>();
                    // The name is captured before the dialog toggle below clears PlaylistName, so
                    // the success message still shows the name that was typed.
                    string name = iName;

                    // ToList makes a new list, so later refreshes, which clear and refill
                    // iSnapshot, cannot change what is being saved.
                    var metaDatas = iSnapshot.ToList();
                    iModel.PlaylistManager.CreatePlaylist(
                        metaDatas,
                        PlaylistName,
                        (p) =>
                        {
                            int trackCount = p.Tracks.Count();
                            Do.Assert(trackCount > 0);
                            // One track gets the singular message. Three tracks, for example, get
                            // the plural message with the count 3.
                            if (trackCount == 1)
                            {
                                messenger.Publish<MessageNotification>(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.CreatePlaylistTrackSuccess, name));
                            }
                            else
                            {
                                messenger.Publish<MessageNotification>(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.CreatePlaylistTracksSuccess, name, trackCount));
                            }
                        },
                        (e) =>
                        {
                            messenger.Publish<MessageNotification>(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.CreatePlaylistFailed, e.Message));
                        });

                    // The dialog closes as soon as the request is issued, not when it completes.
                    CommandToggleSaveDialog.Execute(null);
                    iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Save" } });
                });
            }
        }

        public ICommand CommandReorder
        {
            get
            {
                // An empty selection does nothing and leaves IsBusy untouched.
                return new MvxCommand<ReorderMap>((ReorderMap aReorderPreset) =>
                {
                    if (aReorderPreset.Selected.Count > 0)
                    {
                        IsBusy = true;
                        RaisePropertyChanged(() => IsBusy);
                        Reorder(aReorderPreset);
                    }
                });
            }
        }

        /// <summary>
        /// Moves the selected one-based tracks to just after a target. trackIndex collects the
        /// selected tracks plus the target's track, so every needed preset is read in one batch
        /// before the writer is called.
        /// </summary>
        private void Reorder(ReorderMap aReorderPreset)
        {
            var selectedList = aReorderPreset.Selected.ToList();
            var trackIndex = aReorderPreset.Selected.ToList();
            IPlaylistItem insertAfterItem = null;

            if (aReorderPreset.InsertAfter != null)
            {
                insertAfterItem = (IPlaylistItem)aReorderPreset.InsertAfter;

                // Dropping after an album header means inserting after whatever sits just before
                // that header in the grouped list. A header at Position 0 means inserting at the
                // very start, which is passed as a null target.
                if (aReorderPreset.InsertAfter is IPlaylistAlbum)
                {
                    if (insertAfterItem.Position == 0)
                    {
                        insertAfterItem = null;
                    }
                    else
                    {
                        // For example, a header at Position 5 makes iPlaylistItems[4] the target,
                        // and that item's Track joins the batch read.
                        insertAfterItem = iPlaylistItems[(int)insertAfterItem.Position - 1];
                        trackIndex.Add(insertAfterItem.Track);
                    }
                }
                else
                {
                    trackIndex.Add(insertAfterItem.Track);
                }
            }

            // This callback runs only after every distinct track in trackIndex has been read from
            // the edit snapshot.
            GetEditableMediaPresets(iEditWatchableSnapshot, trackIndex, editMediaPresets =>
            {
                var mediaPresets = new List<IMediaPreset>();

                // Presets are added in selection order, and that order is handed to the writer.
                foreach (uint track in selectedList)
                {
                    var mediaPreset = editMediaPresets[track];
                    mediaPresets.Add(mediaPreset);
                }

                IMediaPreset insertAfter = null;

                if (insertAfterItem != null)
                {
                    insertAfter = editMediaPresets[insertAfterItem.Track];
                }

                // Only a failure clears IsBusy here. On success the busy state lasts until the
                // next moderated snapshot refresh.
                iPlaylistWriter.Reorder(insertAfter, mediaPresets).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        ClearBusy();
                    }
                });
            });

            // The action is tracked as soon as the reads are issued, before the writer has run.
            iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Reorder" } });
        }

        public ICommand CommandShuffle
        {
            get
            {
                // Ignored until the room's music watcher reports enabled. The displayed flag
                // changes only when the shuffle watcher reports the new value back, and the same
                // holds for repeat.
                return new MvxCommand<bool>((bool v) =>
                {
                    if (iRoomWatcherMusicEnabled)
                    {
                        iRoomWatcherMusic.SetShuffle(v);
                        iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Shuffle" } });
                    }
                });
            }
        }

        public ICommand CommandRepeat
        {
            get
            {
                return new MvxCommand<bool>((bool v) =>
                {
                    if (iRoomWatcherMusicEnabled)
                    {
                        iRoomWatcherMusic.SetRepeat(v);
                        iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Repeat" } });
                    }
                });
            }
        }

        public ICommand CommandDeleteAll
        {
            get
            {
                // On success a message is posted, but IsBusy stays set until the empty-snapshot
                // refresh clears it. On failure ClearBusy clears it.
                return new MvxCommand(() =>
                {
                    if (iRoomWatcherMusicEnabled)
                    {
                        IsBusy = true;
                        RaisePropertyChanged(() => IsBusy);

                        iRoomWatcherMusic.PlaylistWriter.DeleteAll().ContinueWith(t =>
                        {
                            var messenger = Mvx.Resolve<IMvxMessenger>();
                            if (!t.IsFaulted)
                            {
                                messenger.Publish<MessageNotification>(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.DeleteAllDsTracksSuccess));
                            }
                            else
                            {
                                // ClearBusy schedules the change onto the watchable thread instead
                                // of setting it from inside the continuation.
                                ClearBusy();
                            }
                        });

                        iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "DeleteAll" } });
                    }
                });
            }
        }

        public ICommand CommandDelete
        {
            get
            {
                return new MvxCommand<IList<IPlaylistItem>>((IList<IPlaylistItem> list) =>
                {
                    if (iRoomWatcherMusicEnabled && list.Count > 0)
                    {
                        IsBusy = true;
                        RaisePropertyChanged(() => IsBusy);
                        Delete(list);
                        iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Delete" } });
                    }
                });
            }
        }

        /// <summary>
        /// Reads the preset for each item's track, then issues one delete per item, each with its
        /// own continuation. Any failed delete clears busy, but only the last item's continuation
        /// posts a success message; deleting 4 items, for example, reports the count 4 once.
        /// </summary>
        private void Delete(IList<IPlaylistItem> aList)
        {
            var trackIndex = aList.Select(x => x.Track).ToList();

            GetEditableMediaPresets(iEditWatchableSnapshot, trackIndex, editMediaPresets =>
            {
                // Each item is cast to PlaylistMediaPresetItem, so the list must hold only that
                // type.
                foreach (PlaylistMediaPresetItem i in aList)
                {
                    var mediaPreset = editMediaPresets[i.Track];

                    iRoomWatcherMusic.PlaylistWriter.Delete(mediaPreset).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            ClearBusy();
                        }

                        // Only handle the last track that's being deleted.

                        if (i == aList.LastOrDefault())
                        {
                            var messenger = Mvx.Resolve<IMvxMessenger>();

                            // Success here is judged only by the last delete's task. Earlier
                            // deletes report nothing themselves.
                            if (!t.IsFaulted)
                            {
                                if (aList.Count() > 1)
                                {
                                    messenger.Publish<MessageNotification>(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.DeleteDsTracksSuccess, aList.Count()));
                                }
                                else
                                {
                                    messenger.Publish<MessageNotification>(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.DeleteDsTrackSuccess));
                                }
                            }
                        }
                    });
                }
            });
        }

        public ICommand CommandTrackInformation
        {
            get
            {
                return new MvxCommand<PlaylistMediaPresetItem>(p =>
                {
                    // Wraps the item's metadata in a MediaDatum and serializes it for the
                    // navigation parameters.
                    MediaDatum mediaDatum = new MediaDatum(p.Metadata, string.Empty, null);
                    string MediaEndpointId = null;

                    // TuneIn items navigate with the endpoint id "tunein". Every other item passes
                    // null.
                    if (Mvx.Resolve<IModel>().TagManager.IsTuneIn(p.Metadata))
                    {
                        MediaEndpointId = "tunein";
                    }

                    ShowViewModel<TrackInformationViewModel, MediaEndpointNavigationParameters>(new MediaEndpointNavigationParameters
                    {
                        DatumJson = iModel.TagManager.SerializeDatum(mediaDatum),
                        MediaEndpointId = MediaEndpointId
                    });

                    iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Information" } });
                });
            }
        }

        public override bool IsRoot
        {
            get { return false; }
        }

        /// <summary>
        /// Entering edit mode only records an analytics event. StopEditMode does nothing.
        /// </summary>
        public void StartEditMode()
        {
            iModel.Track("PlaylistAction", new Dictionary<string, string>() { { "Action", "Edit" } });
        }

        public void StopEditMode()
        {
        }

        /// <summary>
        /// Releases the enabled and current-index watchers and the music watcher. After this, every
        /// command that checks iRoomWatcherMusicEnabled does nothing until a new Enabled report
        /// arrives.
        /// </summary>
        protected void DisposeExistingReader()
        {
            if (iEnabledWatcher != null)
            {
                iEnabledWatcher.Dispose();
                iEnabledWatcher = null;
            }

            if (iInfoCurrentIndexWatcher != null)
            {
                iInfoCurrentIndexWatcher.Dispose();
                iInfoCurrentIndexWatcher = null;
            }

            if (iRoomWatcherMusic != null)
            {
                iRoomWatcherMusic.Dispose();
                iRoomWatcherMusic = null;
                iRoomWatcherMusicEnabled = false;
            }
        }

        /// <summary>
        /// Clears the loading state and notifies the view. It runs after a snapshot refresh and
        /// when the room reports disabled.
        /// </summary>
        private void HideLoading()
        {
            iLoading = false;
            RaisePropertyChanged(() => Loading);
        }

        /// <summary>
        /// Lets write continuations clear the busy state through the watchable thread, where the
        /// other property changes happen. The disposed check skips this once the object has been
        /// disposed.
        /// </summary>
        private void ClearBusy()
        {
            iModel.WatchableThread.Schedule(() =>
            {
                if (!disposed)
                {
                    IsBusy = false;
                    RaisePropertyChanged(() => IsBusy);
                }
            });
        }

        /// <summary>
        /// Called by the room watcher when the selected room changes. Watchers, the reader and the
        /// items from the previous room are all released first, so nothing from the old room stays
        /// attached when new watchers are made.
        /// </summary>
        protected void UpdateRoom(IModelRoom aModelRoom)
        {
            DisposeExistingWatchers();
            DisposeExistingReader();
            DisposeMediaPresetItems();
            iRoomWatcherMusicEnabled = false;

            if (aModelRoom.Room != null)
            {
                Room = aModelRoom.Room.Name;
                RaisePropertyChanged(() => Room);

                iRoomWatcherMusic = new StandardRoomWatcherMusic(aModelRoom.Room, iModel.Log);

                // Every Enabled report shows the loading state. When enabled is true the watchers
                // below are attached; when it is false they are torn down and loading is hidden.
                iEnabledWatcher = iRoomWatcherMusic.Enabled.CreateWatcher((enabled) =>
                {
                    iLoading = true;
                    RaisePropertyChanged(() => Loading);

                    iRoomWatcherMusicEnabled = enabled;
                    if (enabled)
                    {
                        if (iRoomWatcherMusic != null)
                        {
                            iShuffleWatcher = iRoomWatcherMusic.Shuffle.CreateWatcher((shuffle) =>
                            {
                                iShuffle = shuffle;
                                RaisePropertyChanged(() => Shuffle);
                            });

                            iRepeatWatcher = iRoomWatcherMusic.Repeat.CreateWatcher((repeat) =>
                            {
                                iRepeat = repeat;
                                RaisePropertyChanged(() => Repeat);
                            });

                            // Both snapshot watchers observe the same Snapshot. One drives the
                            // display through the moderator, and the other only stores the latest
                            // value for edits.
                            iSnapshotWatcher = iRoomWatcherMusic.Snapshot.CreateWatcher(CreateSnapshot);

                            // We need an extra watcher that doesn't restrict the amount of reads
                            // so we can build a list when modifying items (reordering/deleting)
                            iEditSnapshotWatcher = iRoomWatcherMusic.Snapshot.CreateWatcher(CreateEditSnapshot);

                            iPlaylistWriter = iRoomWatcherMusic.PlaylistWriter;

                            // When the room exposes no current index, iCurrentInfoIndex keeps
                            // whatever value it had before.
                            if (iRoomWatcherMusic.InfoCurrentIndex != null)
                            {
                                iInfoCurrentIndexWatcher = iRoomWatcherMusic.InfoCurrentIndex.CreateWatcher((index) =>
                                {
                                    iCurrentInfoIndex = index;
                                    RefreshSelectedIndex();
                                });
                            }
                        }
                    }
                    else
                    {
                        DisposeExistingWatchers();
                        DisposeMediaPresetItems();
                        HideLoading();
                    }
                });
            }
            else
            {
                Room = null;
                RaisePropertyChanged(() => Room);

                // With no room the list is cleared and views are told to reread it, which gives
                // them an empty list and null group data.
                iSnapshot.Clear();
                RaisePropertyChanged(() => Snapshot);
                RaisePropertyChanged(() => PlaylistSnapshot);
            }
        }

        /// <summary>
        /// Stores the snapshot and signals the moderator. The actual read happens later, in the
        /// moderator callback.
        /// </summary>
        private void CreateSnapshot(IWatchableSnapshot<IMediaPreset> aSnapshot)
        {
            iWatchableSnapshot = aSnapshot;
            iSnapshotModerator.Signal();
        }

        /// <summary>
        /// Maps the room's zero-based current index to a row: the first item in list order whose
        /// one-based Track equals index + 1. For example, index 2 selects the first item with Track
        /// 3. An index of -1 clears the selection, and if no item matches, SelectedIndex stays as
        /// it was.
        /// </summary>
        private void RefreshSelectedIndex()
        {
            if (iCurrentInfoIndex == -1)
            {
                iSelectedIndex = -1;
                RaisePropertyChanged(() => SelectedIndex);
                return;
            }

            if (iPlaylistItems != null)
            {
                for (int i = 0; i < iPlaylistItems.Count; i++)
                {
                    // It's possible to play a track through another source followed
                    // by the playlist, which means the current info index will be set
                    // but our local index won't. We still want to highlight the currently
                    // playing track.
                    if (iPlaylistItems[i].Track == iCurrentInfoIndex + 1)
                    {
                        // An unchanged row raises nothing, so the view gets no redundant
                        // notification.
                        if (iSelectedIndex == i)
                        {
                            return;
                        }

                        iSelectedIndex = i;
                        RaisePropertyChanged(() => SelectedIndex);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only stores the latest edit snapshot. No read happens until a reorder or delete needs
        /// presets.
        /// </summary>
        private void CreateEditSnapshot(IWatchableSnapshot<IMediaPreset> aSnapshot)
        {
            iEditWatchableSnapshot = aSnapshot;
        }

        /// <summary>
        /// Reads one preset per distinct track from iEditWatchableSnapshot at offset track - 1 and
        /// collects them in a dictionary keyed by the one-based track. The action fires from
        /// whichever read completes last, once the dictionary holds every distinct track. For
        /// example, tracks [3, 7, 3] become two reads, at offsets 2 and 6. An empty track list
        /// never calls the action.
        /// </summary>
        private void GetEditableMediaPresets(IWatchableSnapshot<IMediaPreset> aEditWatchableSnapshot, IList<uint> aTrackIndex, Action<IDictionary<uint, IMediaPreset>> aCompleteAction)
        {
            var editData = new Dictionary<uint, IMediaPreset>();
            var distinctTrackIndex = aTrackIndex.Distinct().ToList();

            foreach (uint track in distinctTrackIndex)
            {
                iEditWatchableSnapshot.Read(track - 1, 1, (data) =>
                {
                    editData[track] = data.Data.ElementAt(0);

                    if (editData.Count() == distinctTrackIndex.Count())
                    {
                        aCompleteAction(editData);
                    }
                });
            }
        }

        /// <summary>
        /// Disposes the items from the last grouping and empties the list, which is then reused.
        /// </summary>
        private void DisposeMediaPresetItems()
        {
            if (iMediaPresetItems != null)
            {
                foreach (IMediaPresetItem item in iMediaPresetItems)
                {
                    item.Dispose();
                }
                iMediaPresetItems.Clear();
            }
        }

        /// <summary>
        /// Resets shuffle and repeat to false and notifies the view before dropping their watchers,
        /// so a room change or disable shows both off until new values arrive. iWatchableSnapshot
        /// and iEditWatchableSnapshot keep their last values after their watchers are released.
        /// </summary>
        private void DisposeExistingWatchers()
        {
            iShuffle = false;
            RaisePropertyChanged(() => Shuffle);

            if (iShuffleWatcher != null)
            {
                iShuffleWatcher.Dispose();
                iShuffleWatcher = null;
            }

            if (iInfoCurrentIndexWatcher != null)
            {
                iInfoCurrentIndexWatcher.Dispose();
                iInfoCurrentIndexWatcher = null;
            }

            iRepeat = false;
            RaisePropertyChanged(() => Repeat);

            if (iRepeatWatcher != null)
            {
                iRepeatWatcher.Dispose();
                iRepeatWatcher = null;
            }

            if (iSnapshotWatcher != null)
            {
                iSnapshotWatcher.Dispose();
                iSnapshotWatcher = null;
            }

            if (iEditSnapshotWatcher != null)
            {
                iEditSnapshotWatcher.Dispose();
                iEditSnapshotWatcher = null;
            }
        }
    }
}
