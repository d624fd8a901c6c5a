/*
 * Waits until a view model's current snapshot can supply the item at one fixed index, then passes
 * that item to a callback. Each time the view model reports a "Snapshot" change, the work is
 * scheduled on the watchable thread. If the item is already cached it is reported at once; if not,
 * the class subscribes to the snapshot's ItemCached event and reports when that index arrives. The
 * callback's bool is true only on its first call, so the caller can tell the initial load apart
 * from later reloads.
 */
using System;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class SnapshotItemCacheWatcher : IDisposable
    {
        readonly IWatchableThread iThread;
        readonly DisposeHandler iDisposeHandler;
        readonly ViewModels.Types.ISnapshotViewModel<IMediaDatum> iViewModel;
        IVirtualSnapshot<IMediaDatum> iSnapshot;
        bool iWatchingPropertyChanged;
        Action<IMediaDatum, bool> iLoaded;
        /// <summary>
        /// The index never changes after construction.
        /// </summary>
        uint iIndex;
        /// <summary>
        /// Cleared after the first callback, whatever the item or snapshot.
        /// </summary>
        bool iInitialLoad;

        public SnapshotItemCacheWatcher(IWatchableThread aThread, ViewModels.Types.ISnapshotViewModel<IMediaDatum> aViewModel, uint aIndex, Action<IMediaDatum, bool> aLoaded)
        {
            iThread = aThread;
            iViewModel = aViewModel;
            iIndex = aIndex;
            iLoaded = aLoaded;
            iInitialLoad = true;

            iDisposeHandler = new DisposeHandler();
            iWatchingPropertyChanged = true;
            iViewModel.PropertyChanged += WatchSnapshotProperty;
            HookUpSnapshot();
        }

        public void Dispose()
        {
            iDisposeHandler.Dispose();

            // Unsubscribes only once, so a second Dispose does no harm here.
            if (iWatchingPropertyChanged)
            {
                iViewModel.PropertyChanged -= WatchSnapshotProperty;
                iWatchingPropertyChanged = false;
            }
            if (iSnapshot != null)
            {
                iSnapshot.ItemCached -= ItemCached;
                iSnapshot = null;
            }
        }

        void HookUpSnapshot()
        {
            iThread.Schedule(() => {
                iDisposeHandler.WhenNotDisposed(() => {
                    // When the view model has no snapshot, nothing changes, and any subscription
                    // to the earlier snapshot stays in place.
                    if (iViewModel.Snapshot != null)
                    {
                        if (iSnapshot != null)
                        {
                            iSnapshot.ItemCached -= ItemCached;
                        }

                        iSnapshot = iViewModel.Snapshot;

                        // An index past the end is reported as null; for example, with Count 3 and
                        // index 3 the callback gets null.
                        if (iSnapshot.Count <= iIndex)
                        {
                            iLoaded(null, iInitialLoad);
                            iInitialLoad = false;
                        }
                        else
                        {
                            IMediaDatum item = iViewModel.Snapshot.ElementAt(iIndex);
                            if (item != null)
                            {
                                iLoaded(item, iInitialLoad);
                                iInitialLoad = false;
                            }
                            else
                            {
                                // Null means the item is not cached yet, so the wait continues in
                                // ItemCached.
                                iSnapshot.ItemCached += ItemCached;
                            }
                        }
                    }
                });
            });
        }

        void WatchSnapshotProperty(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Snapshot")
            {
                HookUpSnapshot();
            }
        }

        void ItemCached(object sender, uint index)
        {
            // Events from a snapshot that has since been replaced, or for other indexes, are
            // ignored.
            if (iViewModel.Snapshot == iSnapshot && index == iIndex)
            {
                IMediaDatum item = iViewModel.Snapshot.ElementAt(index);
                Do.Assert(item != null);

                iSnapshot.ItemCached -= ItemCached;
                iLoaded(item, iInitialLoad);
                iInitialLoad = false;
            }
        }
    }
}
