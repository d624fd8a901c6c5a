/*
 * Gathers the items at a fixed set of indexes from the view model's current snapshot and passes
 * them to one callback once every in-range index has a datum. Each new snapshot rebuilds the list
 * of entries and starts a SnapshotCacheWatcher that feeds DatumLoaded as items are cached. Each
 * index is also tried straight away through the snapshot's indexer. After the callback fires, the
 * cache watcher is dropped and no more callbacks come until the next snapshot change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    // Fetches several items. Calls back when all have been loaded. Can be busy with one fetch at a time.
    public class SnapshotItemsFetcher : IDisposable
    {
        /// <summary>
        /// One entry per requested index; Datum stays null until that index is loaded.
        /// </summary>
        class CachedItem
        {
            public uint Index;
            public IMediaDatum Datum;
        }

        readonly IWatchableThread iThread;
        readonly ViewModels.Types.ISnapshotViewModel<IMediaDatum> iViewModel;
        /// <summary>
        /// Fixed at construction; duplicate indexes get separate entries, and DatumLoaded fills all
        /// of them.
        /// </summary>
        readonly IEnumerable<uint> iIndexes;
        readonly DisposeHandler iDisposeHandler;
        SnapshotCacheWatcher iCacheWatcher;
        Action<IEnumerable<Tuple<uint, IMediaDatum>>> iLoadedCallback;
        IList<CachedItem> iLoadedItems;
        IVirtualSnapshot<IMediaDatum> iSnapshot;
        /// <summary>
        /// Set on each new snapshot and cleared after the callback, so each snapshot produces at
        /// most one callback.
        /// </summary>
        bool iSnapshotUpdatedSinceLastCallback;

        public SnapshotItemsFetcher(IWatchableThread aThread, ViewModels.Types.ISnapshotViewModel<IMediaDatum> aViewModel, IEnumerable<uint> aIndexes, Action<IEnumerable<Tuple<uint, IMediaDatum>>> aLoadedCallback)
        {
            iThread = aThread;
            iViewModel = aViewModel;
            iIndexes = aIndexes;
            iLoadedCallback = aLoadedCallback;
            iLoadedItems = new List<CachedItem>();
            iDisposeHandler = new DisposeHandler();

            // The first hookup runs directly on the caller's thread, while later ones are
            // scheduled on iThread.
            aViewModel.PropertyChanged += WatchSnapshotProperty;

            HookupSnapshot();
        }

        void WatchSnapshotProperty(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Snapshot")
            {
                iThread.Schedule(HookupSnapshot);
            }
        }

        void HookupSnapshot()
        {
            iDisposeHandler.WhenNotDisposed(() =>
                {
                    DisposeCacheWatcher();

                    // Stop any cache fetching.
                    iLoadedItems.Clear();
                    // Entries are rebuilt from scratch, so data from an earlier snapshot is never
                    // mixed into the result.
                    foreach (uint index in iIndexes)
                    {
                        iLoadedItems.Add(new CachedItem
                            {
                                Index = index
                            });
                    }
                    iSnapshotUpdatedSinceLastCallback = true;
                    iSnapshot = iViewModel.Snapshot;

                    if (iSnapshot != null)
                    {
                        // Prepare callback list and start listening for items changes in new snapshot.
                        if (iLoadedCallback != null)
                        {
                            // Nothing is fetched when the callback has been cleared, which Dispose
                            // does.
                            iCacheWatcher = new SnapshotCacheWatcher(iThread, iViewModel, DatumLoaded);
                            
                            // Begin cache for each item we want.
                            int count = iSnapshot.Count;
                            foreach (uint index in iIndexes)
                            {
                                // Out-of-range indexes are marked with null so that the completion
                                // check below skips them.
                                if (index < count)
                                {
                                    // If this returns null, the entry stays empty until the cache
                                    // watcher reports the index.
                                    DatumLoaded(index, iSnapshot[(int)index]);
                                }
                                else
                                {
                                    DatumLoaded(index, null);
                                }
                            }
                        }
                    }
                });
        }

        void DatumLoaded(uint aIndex, IMediaDatum aDatum)
        {
            iDisposeHandler.WhenNotDisposed(() =>
            {
                    // A null datum records nothing but still runs the completion check, which is
                    // how out-of-range indexes reach it.
                    if (aDatum != null)
                    {
                    // Cache the loaded item.
                    var indexItems = iLoadedItems.Where(i => i.Index == aIndex);
                        foreach (CachedItem indexItem in indexItems)
                        {
                            indexItem.Datum = aDatum;
                        }
                    }

                // If snapshot still updated since last call then try reporting back.
                if (iSnapshotUpdatedSinceLastCallback)
                    {
                    // Next if all indexes are either out of range or loaded.
                    if (!iLoadedItems.Any(item => item.Index < iSnapshot.Count && item.Datum == null))
                    {
                        // Then call back with all the items.
                        iLoadedCallback(iLoadedItems.Where(i => i.Datum != null).Select(i => new Tuple<uint, IMediaDatum>(i.Index, i.Datum)));
                        // The watcher is no longer needed once every wanted index is known; the
                        // next snapshot change creates a new one.
                        DisposeCacheWatcher();
                        iSnapshotUpdatedSinceLastCallback = false;
                    }
                }
            });
        }

        void DisposeCacheWatcher()
        {
            if (iCacheWatcher != null)
            {
                iCacheWatcher.Dispose();
                iCacheWatcher = null;
            }
        }

        /// <summary>
        /// Clearing the callback also stops later hookups from creating cache watchers.
        /// </summary>
        public void Dispose()
        {
            iDisposeHandler.Dispose();
            iViewModel.PropertyChanged -= WatchSnapshotProperty;
            DisposeCacheWatcher();
            iLoadedCallback = null;
        }
    }
}
