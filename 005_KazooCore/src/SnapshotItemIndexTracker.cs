using System;
using System.Linq;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// Follows one selected item through each snapshot a view model publishes and reports its index
    /// to a callback, with -1 meaning not found. Snapshot changes are handled on the watchable
    /// thread, and the item is first looked up with IndexOf. If that lookup fails, the class
    /// listens to ItemCached and compares each arriving item's Id with the selected one.
    /// UpdateCurrentIndex reports only real changes, so the callback never gets the same index
    /// twice in a row.
    /// </summary>
    public class SnapshotItemIndexTracker : IDisposable
    {
        readonly IWatchableThread iThread;
        readonly DisposeHandler iDisposeHandler;
        readonly ViewModels.Types.ISnapshotViewModel<IMediaDatum> iViewModel;
        IVirtualSnapshot<IMediaDatum> iSnapshot;
        bool iWatchingPropertyChanged;
        IMediaDatum iSelectedItem;
        Action<int> iIndexUpdated;
        int iCurrentIndex;

        public SnapshotItemIndexTracker(
            IWatchableThread aThread, ViewModels.Types.ISnapshotViewModel<IMediaDatum> aViewModel, IMediaDatum aSelectedItem, 
            Action<int> aIndexUpdated)
        {
            iThread = aThread;
            iViewModel = aViewModel;
            // Starts at -1, so the first report is made only for a found index.
            iCurrentIndex = -1;
            iSelectedItem = aSelectedItem;
            iIndexUpdated = aIndexUpdated;

            iDisposeHandler = new DisposeHandler();
            iWatchingPropertyChanged = true;
            iViewModel.PropertyChanged += WatchSnapshotProperty;
            HookUpSnapshot();
        }

        public void Dispose()
        {
            iDisposeHandler.Dispose();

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
                    if (iViewModel.Snapshot != null)
                    {
                        if (iSnapshot != null)
                        {
                            iSnapshot.ItemCached -= ItemCached;
                        }

                        iSnapshot = iViewModel.Snapshot;
                        // An empty snapshot reports -1 at once, without subscribing.
                        if (iSnapshot.Count == 0)
                        {
                            UpdateCurrentIndex(-1);
                            return;
                        }

                        int index = iSnapshot.IndexOf(iSelectedItem);
                        if (index != -1)
                        {
                            UpdateCurrentIndex(index);
                        }
                        else
                        {
                            // The item may not be cached yet, so the class keeps listening until
                            // one arriving item carries the selected Id.
                            iSnapshot.ItemCached += ItemCached;

                            // Keeps the old index while it is still in range. For example, with
                            // the index at 4 and a new snapshot of Count 10, 4 stays until the
                            // item at 4 arrives; with Count 3 it drops to -1 at once.
                            if (iCurrentIndex != -1 && iCurrentIndex < iSnapshot.Count)
                            {
                                // The returned value is not used here; a later cached item at this
                                // index is judged in ItemCached.
                                iViewModel.Snapshot.ElementAt(iCurrentIndex);
                            }
                            else
                            {
                                UpdateCurrentIndex(-1);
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
            if (iViewModel.Snapshot == iSnapshot)
            {
                IMediaDatum item = iViewModel.Snapshot.ElementAt(index);
                Do.Assert(item != null);

                // Matching is by Id here, while HookUpSnapshot used IndexOf on the item itself.
                if (item.Id == iSelectedItem.Id)
                {
                    iSnapshot.ItemCached -= ItemCached;
                    UpdateCurrentIndex((int)index);
                }
                else if (index == iCurrentIndex && item.Id != iSelectedItem.Id)
                {
                    UpdateCurrentIndex(-1);
                }
            }
        }

        /// <summary>
        /// Ignores repeats, so two reports of the same index call back only once.
        /// </summary>
        void UpdateCurrentIndex(int aIndex)
        {
            if (aIndex != iCurrentIndex)
            {
                iCurrentIndex = aIndex;
                iIndexUpdated(iCurrentIndex);
            }
        }
    }
}
