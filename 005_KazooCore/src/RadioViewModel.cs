/*
 * Shows a room's radio presets as a bindable list of pinnable items, along with the source and
 * provider names. When the room changes, every watcher is released and a radio room watcher is
 * built. The room's enabled state controls reading: when it turns on, the base reader is rebuilt
 * and the preset snapshot is watched. Each new snapshot is read in full and merged into the list,
 * wholesale when the count changes and index by index otherwise. Every item that is replaced or
 * dropped is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class RadioViewModel : RoomViewModel<IMediaPreset>
    {
        /// <summary>
        /// Decides whether a row must be replaced after a snapshot arrives.
        /// </summary>
        private readonly PinnableMediaPresetComparer comparer;
        /// <summary>
        /// Backs Items; its entries are owned here and are disposed when replaced, when dropped or
        /// on dispose.
        /// </summary>
        private readonly ObservableCollection<PinnableMediaPresetItem> observableItems;

        private bool disposed;
        private string sourceName;
        private string providerName;

        private IDisposable nameWatcher;
        private IDisposable providerWatcher;
        private IDisposable enabledWatcher;
        private IDisposable snapshotWatcher;

        private StandardRoomWatcherRadio roomWatcher;

        public RadioViewModel(Kazoo.Core.IModel aModel)
            : base(aModel)
        {
            comparer = new PinnableMediaPresetComparer();
            observableItems = new ObservableCollection<PinnableMediaPresetItem>();
        }

        /// <summary>
        /// Each read makes a new command, which plays the given item and ignores null.
        /// </summary>
        public ICommand CommandSet
        {
            get { 
                return new MvxCommand<MediaPresetItem>(p => {
                    if (p != null)
                    {
                        p.Play();
                    }
                });
            }
        }

        public string SourceName
        {
            get { return sourceName; }
            private set { SetProperty(ref sourceName, value); }
        }

        public string ProviderName
        {
            get { return providerName; }
            private set { SetProperty(ref providerName, value); }
        }

        public IList<PinnableMediaPresetItem> Items
        {
            get { return observableItems; }
        }

        protected override void Dispose(bool disposing)
        {
            // base.Dispose runs first and, through the overridden DisposeExistingReader, already
            // releases every watcher, so the null-checked releases below find nothing left; the
            // disposed flag keeps the items from being disposed twice.
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;

                if (enabledWatcher != null) enabledWatcher.Dispose();
                enabledWatcher = null;

                if (nameWatcher != null) nameWatcher.Dispose();
                nameWatcher = null;

                if (providerWatcher != null) providerWatcher.Dispose();
                providerWatcher = null;

                if (roomWatcher != null) roomWatcher.Dispose();
                roomWatcher = null;

                // Passing false disposes the items without clearing the list, so no change
                // notification is raised during teardown.
                DisposeExistingItems(false);
            }
        }

        /// <summary>
        /// Adds this class's watchers to the base release; it runs on every room change and from
        /// the base Dispose.
        /// </summary>
        protected override void DisposeExistingReader()
        {
            base.DisposeExistingReader();

            if (nameWatcher != null) nameWatcher.Dispose();
            nameWatcher = null;

            if (providerWatcher != null) providerWatcher.Dispose();
            providerWatcher = null;

            if (snapshotWatcher != null) snapshotWatcher.Dispose();
            snapshotWatcher = null;

            if (enabledWatcher != null) enabledWatcher.Dispose();
            enabledWatcher = null;

            if (roomWatcher != null) roomWatcher.Dispose();
            roomWatcher = null;
        }

        protected override void UpdateRoom(IModelRoom aModelRoom)
        {
            DisposeExistingReader();

            // Without a room nothing is watched, and the preset list and the names keep their last
            // values.
            if (aModelRoom.Room != null)
            {
                roomWatcher = new StandardRoomWatcherRadio(aModelRoom.Room, iModel.Log, null);

                enabledWatcher = roomWatcher.Enabled.CreateWatcher(enabled => {
                    // Only the base snapshot reader is dropped here, so the name, provider and
                    // enabled watchers stay alive across changes to the enabled state.
                    base.DisposeExistingReader();

                    if (enabled)
                    {
                        // This watcher is kept in snapshotWatcher and released when the next one
                        // is made or by DisposeExistingReader, which also runs on every room change.
                        if (snapshotWatcher != null) snapshotWatcher.Dispose();
                        snapshotWatcher = roomWatcher.Snapshot.CreateWatcher(WhenSnapshotChanges);
                        UpdateSnapshot(roomWatcher.Snapshot);
                    }
                });

                nameWatcher = roomWatcher.Name.CreateWatcher(nerName => SourceName = nerName);

                providerWatcher = roomWatcher.ProviderName.CreateWatcher(newProviderName => ProviderName = newProviderName);
            }
        }

        /// <summary>
        /// A snapshot with no presets clears and disposes the list; otherwise every preset from 0
        /// to Total is read and wrapped in a pinnable item that opens pin selection for its preset.
        /// </summary>
        private void WhenSnapshotChanges(IWatchableSnapshot<IMediaPreset> newSnapshot)
        {
            if (newSnapshot.Total > 0)
            {
                newSnapshot.Read(0, newSnapshot.Total, fragment => {
                    // A null fragment leaves items null, and the list is then left as it is.
                    var items = fragment != null ? fragment.Data.Select(x => new PinnableMediaPresetItem(x, iModel.PinsManager, preset => {
                        ShowViewModel<PinsSelectionViewModel, PinsSelectionViewModelParams>(new PinsSelectionViewModelParams(preset));
                    })).ToArray() : null;

                    if (items == null)
                    {
                        return;
                    }

                    // A changed count rebuilds the list, so going from 5 to 6 presets disposes the
                    // 5 old items and adds 6 new ones.
                    if (newSnapshot.Total != observableItems.Count)
                    {
                        DisposeExistingItems();

                        foreach (var item in items)
                        {
                            observableItems.Add(item);
                        }
                    } 
                    else
                    {
                        // With an equal count the rows are compared index by index on a copy. With
                        // 3 presets where only row 1 changed its Playing flag, row 1 is replaced
                        // and the new items for rows 0 and 2 are disposed.
                        var existing = new List<PinnableMediaPresetItem>(observableItems);
                        var indexesToUpdate = new HashSet<int>();

                        for (int i = 0; i < existing.Count; i++)
                        {
                            PinnableMediaPresetItem presetItem = existing[i];
                            PinnableMediaPresetItem newItem = items[i];

                            if (!comparer.Equals(presetItem, newItem))
                            {
                                indexesToUpdate.Add(i);
                            }
                            else
                            {
                                // The row is kept, so the item built for it is not used.
                                newItem.Dispose();
                            }
                        }

                        // Replacing after the scan keeps the comparison on the old rows, and each
                        // old item is disposed only after its slot holds the new one.
                        foreach(var index in indexesToUpdate)
                        {
                            var presetItem = observableItems[index];
                            observableItems[index] = items[index];
                            presetItem.Dispose();
                        }
                    }
                });
            }
            else
            {
                DisposeExistingItems();
            }
        }

        private void DisposeExistingItems(bool raiseCollectionChanged = true)
        {
            // The list is copied first so its items can still be disposed after Clear empties it.
            var items = new List<PinnableMediaPresetItem>(observableItems);

            if (raiseCollectionChanged && items.Any())
            {
                observableItems.Clear();
            }

            foreach (PinnableMediaPresetItem item in items)
            {
                item.Dispose();
            }
        }

        public override bool IsRoot
        {
            get { return true; }
        }

        /// <summary>
        /// Rows count as equal when their index and their buffering, playing, selected and
        /// last-selected flags match; other preset fields are not compared, and only Equals is
        /// called in this file.
        /// </summary>
        private class PinnableMediaPresetComparer : IEqualityComparer<PinnableMediaPresetItem>
        {
            public bool Equals(PinnableMediaPresetItem x, PinnableMediaPresetItem y)
            {
                return x.Index == y.Index &&
                       x.Buffering == y.Buffering &&
                       x.Playing == y.Playing &&
                       x.Selected == y.Selected &&
                       x.LastSelected == y.LastSelected;
            }

            public int GetHashCode(PinnableMediaPresetItem obj)
            {
                return obj.GetHashCode();
            }
        }
    }

}
