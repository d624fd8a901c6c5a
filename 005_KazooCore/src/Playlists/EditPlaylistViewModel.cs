/*
 * Backs the screen for editing a single playlist. It fetches the playlist from the playlist
 * manager after initialisation and copies every item of the base view model's current snapshot
 * into a flat list. Snapshot turns that list into album groups through PlaylistGroupingByAlbum,
 * along with lookup tables for the view. The commands map 1-based track numbers from the grouped
 * list back onto iPlaylist.Tracks before calling the manager. Each successful call replaces
 * iPlaylist with the playlist the manager returns, so later commands index the newest version.
 * IsBusy is raised when an edit starts and cleared by an error callback or by the next Snapshot
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;
using Kazoo.Core.Models;
using telreRen;
using System.Windows.Input;
using ICommand = System.Windows.Input.ICommand;

namespace Kazoo.Core.Playlists
{
    public class EditPlaylistViewModel : MediaEndpointBrowseViewModel, IPlaylistViewModel
    {
        /// <summary>
        /// The playlist being edited. It is replaced after every successful move, delete or rename,
        /// so the commands resolve track numbers against it only when they run.
        /// </summary>
        private IPlaylist iPlaylist;
        /// <summary>
        /// Flat copy of the current snapshot in playlist order. It starts empty, is replaced whole
        /// on each read, and Snapshot regroups it on every get.
        /// </summary>
        private List<IMediaDatum> iSnapshotItems;
        /// <summary>
        /// Album name per group, or null for a group with no children. It is null until Snapshot
        /// runs on a non-empty list, and is reset to null when the list is empty.
        /// </summary>
        private List<string> iGroupHeaders;
        private List<IPlaylistItem> iPlaylistItems;
        /// <summary>
        /// Index of each group's header item, filled by Snapshot in the same pass as the other
        /// tables.
        /// </summary>
        private List<int> iIndexByGroup;
        /// <summary>
        /// Group number of every grouped item in display order, so a row can be mapped to its
        /// header.
        /// </summary>
        private List<int> iGroupByIndex;

        public EditPlaylistViewModel(IModel aModel)
            : base(aModel)
        {
            // Created here so that Snapshot and UpdateSnapshot can call Count and Clear before any
            // snapshot has arrived.
            iSnapshotItems = new List<IMediaDatum>();
        }

        private IDisposable iSnapshotReaderWatcher;
        private bool disposed;
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The flag keeps a second Dispose(true) from disposing the watcher again.
            if (disposing && !disposed)
            {
                disposed = true;
                iSnapshotReaderWatcher?.Dispose();
                iSnapshotReaderWatcher = null;
            }
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();
            // iDatum comes from the base view model. The commands below assume this lookup has
            // already run.
            iPlaylist = iModel.PlaylistManager.GetPlaylist(iDatum);
        }

        public StreamingService.IMediaEndpointFavouritesManager MediaEndpointFavouritesManager
        {
            get
            {
                return iModel.FavouritesManager;
            }
        }

        public List<string> GroupHeaders
        {
            get
            {
                return iGroupHeaders;
            }
        }

        public List<int> GroupByIndex
        {
            get
            {
                return iGroupByIndex;
            }
        }

        public List<int> IndexByGroup
        {
            get
            {
                return iIndexByGroup;
            }
        }

        public override ICommand CommandSet
        {
            get
            {
                // A new command is built on every get. An album item plays all its tracks in
                // order; any other item plays only its own datum.
                return new MvxCommand<PlaylistMediaDatumItem>((p) =>
                {
                    if (p is PlaylistDatumAlbum)
                    {
                        var album = p as PlaylistDatumAlbum;
                        PlayNow(album.Tracks.Select(x => x.MediaDatum).ToList());
                    }
                    else
                    {
                        PlayNow(new List<IMediaDatum>
                        {
                            p.MediaDatumItem.MediaDatum
                        });
                    }
                });
            }
        }

        public bool IsBusy
        {
            get;
            private set;
        }

        public ICommand CommandReorder
        {
            get
            {
                // Selected holds 1-based track numbers, so Selected {3, 5} picks Tracks[2] and
                // Tracks[4]. IsBusy is raised only for a non-empty selection.
                return new MvxCommand<ReorderMap>((aReorderPreset) =>
                {
                    if (aReorderPreset.Selected.Count > 0)
                    {
                        IsBusy = true;
                        RaisePropertyChanged(() => IsBusy);
                    }

                    var reorders = new List<ITrack>();

                    foreach (var index in aReorderPreset.Selected)
                    {
                        reorders.Add(iPlaylist.Tracks.ElementAt((int)index - 1));
                    }

                    ITrack after = null;

                    if (aReorderPreset.InsertAfter != null)
                    {
                        // For an album target at Position 0, after stays null. Otherwise its Track
                        // number minus 2 is used, so Track 4 gives Tracks[2], the track numbered
                        // 3. A plain track target with Track 4 gives Tracks[3], which is that
                        // track itself.
                        if (aReorderPreset.InsertAfter is IPlaylistAlbum)
                        {
                            if (((IPlaylistItem)aReorderPreset.InsertAfter).Position == 0)
                            {
                                after = null;
                            }
                            else
                            {
                                after = iPlaylist.Tracks.ElementAt((int)((IPlaylistItem)aReorderPreset.InsertAfter).Track - 2);
                            }
                        }
                        else
                        {
                            after = iPlaylist.Tracks.ElementAt((int)((IPlaylistItem)aReorderPreset.InsertAfter).Track - 1);
                        }
                    }

                    // Success only swaps iPlaylist and leaves IsBusy set; the Snapshot getter
                    // clears it on the next rebuild. Only the failure path clears it here.
                    iModel.PlaylistManager.MoveTracks(iPlaylist, reorders, after, (p) =>
                    {
                        iPlaylist = p;
                    }, (e) =>
                    {
                        IsBusy = false;
                        RaisePropertyChanged(() => IsBusy);
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.ReorderPlaylistTrackFailed));
                    });

                    // Recorded as soon as the move is requested, whatever its outcome.
                    iModel.Track("EditPlaylistAction", new Dictionary<string, string>()
                    {
                        {"Action", "Reorder"}
                    });
                });
            }
        }

        protected override void UpdateSnapshot(VirtualSnapshot<IMediaDatum> aSnapshot, IEnumerable<uint> aAlphaMap)
        {
            base.UpdateSnapshot(aSnapshot, aAlphaMap);

            if (iSnapshotReaderWatcher != null)
            {
                iSnapshotReaderWatcher.Dispose();
                iSnapshotReaderWatcher = null;
            }

            // Cleared before the new watcher is made, so Snapshot does not show the old playlist's
            // items while the new read is pending.
            iSnapshotItems.Clear();

            // Any previous watcher is disposed first so only one snapshot feeds iSnapshotItems;
            // each change rereads every item from 0 to Total. The reader's first call comes while
            // it is being made, before iSnapshotReader is set.
            iSnapshotReaderWatcher = iSnapshotReader?.Snapshot.CreateWatcher((s) =>
            {
                // A null or empty snapshot clears the list, and the getter then returns an empty
                // list with null tables.
                if (s.Value != null && s.Value.Total > 0)
                {
                    s.Value.Read(0, s.Value.Total, (datums) =>
                    {
                        // The list is replaced rather than appended to, so repeated notifications
                        // never accumulate items.
                        iSnapshotItems = datums.Data.ToList();

                        // Both properties are raised because PlaylistSnapshot only forwards to
                        // Snapshot.
                        RaisePropertyChanged(() => Snapshot);
                        RaisePropertyChanged(() => PlaylistSnapshot);

                    });
                }
                else
                {
                    iSnapshotItems.Clear();
                    RaisePropertyChanged(() => Snapshot);
                    RaisePropertyChanged(() => PlaylistSnapshot);
                }
            });
        }

        /// <summary>
        /// Alias of Snapshot, so each read rebuilds the whole grouping and resets the tables and
        /// IsBusy.
        /// </summary>
        public IList<IPlaylistItem> PlaylistSnapshot
        {
            get
            {
                return Snapshot;
            }
        }

        private string GetAlbum(IMediaDatumItem aDatumItem)
        {
            // AlbumTitle is preferred over Album. An empty string rather than null is returned
            // when neither tag is present.
            var album = aDatumItem.MediaDatum[iTagManager.Audio.AlbumTitle] ?? aDatumItem.MediaDatum[iTagManager.Audio.Album];
            if (album == null)
            {
                return string.Empty;
            }
            return album.Value;
        }

        private string GetArtist(IMediaDatumItem aDatumItem)
        {
            // The fallback order is Artist, then AlbumArtist, then Composer. The grouping compares
            // these values to flag an album as a compilation when any child's artist differs from
            // its header's artist.
            var artist = aDatumItem.MediaDatum[iTagManager.Audio.Artist] ?? aDatumItem.MediaDatum[iTagManager.Audio.AlbumArtist] ?? aDatumItem.MediaDatum[iTagManager.Audio.Composer];
            if (artist == null)
            {
                return string.Empty;
            }
            return artist.Value;
        }

        /// <summary>
        /// Every get rebuilds the grouped items from iSnapshotItems. As side effects it replaces
        /// the three lookup tables and sets IsBusy to false, and this is how a reorder or delete
        /// that succeeded ends its busy state.
        /// </summary>
        public IList<IPlaylistItem> Snapshot
        {
            get
            {
                var tm = iModel.TagManager;

                if (iSnapshotItems.Count == 0)
                {
                    iGroupHeaders = null;
                    iIndexByGroup = null;
                    iGroupByIndex = null;

                    IsBusy = false;
                    RaisePropertyChanged(() => IsBusy);

                    return new List<IPlaylistItem>();
                }

                var datums = iSnapshotItems.Select<IMediaDatum, IMediaDatumItem>((itm, idx) =>
                {
                    // Items are numbered from 1, so the items at positions 0, 1 and 2 get Track 1,
                    // 2 and 3. The commands subtract 1 from these numbers to index
                    // iPlaylist.Tracks.
                    return new MediaDatumItem(itm, (uint)(idx + 1));
                }).ToList();

                var grouping = new PlaylistGroupingByAlbum<IMediaDatumItem>(
                    datums,
                    (aDatumItem) => GetAlbum(aDatumItem),
                    (aDatumItem) => GetArtist(aDatumItem)
                );

                var converted = grouping.GroupedItems.Select<IGroupedPlaylistItem<IMediaDatumItem>, IPlaylistItem>(itm =>
                {
                    // For a header this is its own group number; for a child it is its parent's
                    // group number.
                    var header = grouping.GroupIndexOf(itm);
                    if (itm is IGroupedPlaylistParentItem<IMediaDatumItem>)
                    {
                        var group = itm as IGroupedPlaylistParentItem<IMediaDatumItem>;
                        // A header without children is a lone track, not an album run.
                        if (group.Children.Count() == 0)
                        {
                            return new PlaylistDatumSingleTrack(this, group.Item, header, (uint)group.Index);
                        }
                        else
                        {
                            // The album item keeps its children's datums in Tracks, and CommandSet
                            // plays them all from this list.
                            return new PlaylistDatumAlbum(this, group.Item, GetAlbum(group.Item), header, false, (uint)group.Index)
                            {
                                IsCompilation = grouping.CompilationHeaderItems.Contains(group),
                                Tracks = group.Children.Select(c => c.Item).ToList()
                            };
                        }
                    }
                    else
                    {
                        // Any item that is not a header must be a child. It takes its compilation
                        // flag from its parent, so the tracks match their album's display.
                        var child = itm as IGroupedPlaylistChildItem<IMediaDatumItem>;
                        Do.Assert(child != null);
                        var group = child.Parent;

                        return new PlaylistDatumTrack(this, child.Item, header, (uint)child.Index)
                        {
                            IsCompilation = grouping.CompilationHeaderItems.Contains(group)
                        };
                    }
                });

                // ToList runs the lazy Select once, so the items are built here and not again each
                // time the view enumerates them.
                iPlaylistItems = converted.ToList();
                iIndexByGroup = grouping.IndexByGroup.ToList();
                iGroupHeaders = grouping.AlbumNames.ToList();
                iGroupByIndex = grouping.GroupByIndex.ToList();

                IsBusy = false;
                RaisePropertyChanged(() => IsBusy);

                return iPlaylistItems;
            }
        }

        public ICommand CommandPlaylistDelete
        {
            get
            {
                return new MvxCommand(() =>
                {
                    IsBusy = true;
                    RaisePropertyChanged(() => IsBusy);

                    // Success leaves IsBusy set and navigates to BlankViewModel under the parent
                    // id; only failure clears IsBusy.
                    iModel.PlaylistManager.DeletePlaylist(iPlaylist, () =>
                    {
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.DeletePlaylistSuccess));
                        ShowViewModel<BlankViewModel, NavigationParameters>(new NavigationParameters(), Parameters.ParentId);
                    }, (e) =>
                    {
                        IsBusy = false;
                        RaisePropertyChanged(() => IsBusy);
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.DeletePlaylistFailed));
                    });

                    iModel.Track("EditPlaylistAction", new Dictionary<string, string>()
                    {
                        {"Action", "PlaylistDelete"}
                    });
                });
            }
        }

        public ICommand CommandPlaylistRename
        {
            get
            {
                return new MvxCommand<string>((name) =>
                {
                    // Builds a copy of iDatum in which only the three title tags take the new name
                    // and every other tag is kept. iDatum itself is left unchanged.
                    var datum = new MediaDatum(iDatum.Id, iDatum.Type.ToArray());

                    foreach (var kvp in iDatum)
                    {
                        var value = kvp.Value;

                        if (kvp.Key == iModel.TagManager.Container.Title ||
                            kvp.Key == iModel.TagManager.Playlist.PlaylistTitle ||
                            kvp.Key == iModel.TagManager.Playlist.Title)
                        {
                            value = new MediaValue(name, false);
                        }

                        datum.Add(kvp.Key, value);
                    }

                    // Unlike the other edits, a rename never sets IsBusy. Success replaces
                    // iPlaylist and posts a notification carrying the new name.
                    iModel.PlaylistManager.UpdatePlaylist(new Playlist(iPlaylist) { MediaDatum = datum }, (p) =>
                    {
                        iPlaylist = p;
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.RenamePlaylistSuccess, name));
                    }, (e) =>
                    {
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.RenamePlaylistFailed));
                    });

                    iModel.Track("EditPlaylistAction", new Dictionary<string, string>()
                    {
                        {"Action", "PlaylistRename"}
                    });
                });
            }
        }

        public ICommand CommandTrackDelete
        {
            get
            {
                return new MvxCommand<IList<IPlaylistItem>>((l) =>
                {
                    IsBusy = true;
                    RaisePropertyChanged(() => IsBusy);

                    var tracks = new List<ITrack>();

                    foreach (var track in l)
                    {
                        // Each item's 1-based Track number selects Tracks[Track - 1], so an item
                        // with Track 2 removes Tracks[1].
                        tracks.Add(iPlaylist.Tracks.ElementAt((int)track.Track - 1));
                    }

                    iModel.PlaylistManager.DeleteTracks(iPlaylist, tracks, (p) =>
                    {
                        iPlaylist = p;
                        var msgr = Mvx.Resolve<IMvxMessenger>();
                        // The count picks the message form: one track uses the singular message,
                        // and three tracks use the plural message with the count 3. An empty list
                        // also falls to the singular message.
                        if (tracks.Count() > 1)
                        {
                            msgr.Publish(new MessageNotification(this, EMessageNotificationType.Success,
                                EMessageNotification.DeleteDsTracksSuccess, tracks.Count()));
                        }
                        else
                        {
                            msgr.Publish(new MessageNotification(this, EMessageNotificationType.Success,
                                EMessageNotification.DeleteDsTrackSuccess));
                        }

                    }, (e) =>
                   {
                       IsBusy = false;
                       RaisePropertyChanged(() => IsBusy);
                       var msgr = Mvx.Resolve<IMvxMessenger>();
                       if (tracks.Count() > 1)
                       {
                           msgr.Publish(new MessageNotification(this, EMessageNotificationType.Error,
                               EMessageNotification.DeleteDsTracksFailed, tracks.Count()));
                       }
                       else
                       {
                           msgr.Publish(new MessageNotification(this, EMessageNotificationType.Error,
                               EMessageNotification.DeleteDsTrackFailed));
                       }
                   });

                    iModel.Track("EditPlaylistAction", new Dictionary<string, string>()
                    {
                        {"Action", "Delete"}
                    });
                });
            }
        }
    }
}
