/*
 * Models a session's results as snapshots: fixed-length lists that are read asynchronously a range
 * at a time through callbacks. SessionModel publishes the current snapshot through a Watchable.
 * SnapshotPager reads a snapshot in pages on demand, keeps the most recently used pages and hands
 * evicted items to a cleanup action. VirtualSnapshot wraps a pager as a read-only IList with
 * change events. A read goes from the VirtualSnapshot indexer to the pager's Get, then to ReadPage
 * and the snapshot's Read. The callback is scheduled back onto the watchable thread, where Cached
 * stores the page and raises PageCached, and VirtualSnapshot turns that into Replace and
 * ItemCached events. The pager's dictionaries have no locks and depend on every call arriving on
 * that thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using ohLog;

namespace CyreTro.Os.App
{
    public interface IWatchableFragment<T>
    {
        uint Index { get; }
        IEnumerable<T> Data { get; }
    }

    public class WatchableFragment<T> : IWatchableFragment<T>
    {
        public WatchableFragment(uint aIndex, IEnumerable<T> aData)
        {
            Index = aIndex;
            // ToList takes a copy at once, so a lazy source, or the converting Select in the
            // second constructor, runs only one time.
            Data = aData.ToList();
        }

        /// <summary>
        /// The data passed through aConvert, item by item.
        /// </summary>
        public WatchableFragment(uint aIndex, IEnumerable<T> aData, Func<T, T> aConvert) : this(aIndex, aData.Select(aConvert))
        {
        }

        public uint Index { get; }
        public IEnumerable<T> Data { get; }
    }

    /// <summary>
    /// A fixed list of Total items that are read a range at a time; Read calls back with the
    /// fragment, possibly later and on another thread. Alpha, where given, is the alphabetical index.
    /// </summary>
    public interface IWatchableSnapshot<T>
    {
        uint Total { get; }
        IEnumerable<uint> Alpha { get; }
        void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<T>> aCallback);
    }

    public static class WatchableSnapshotExtensions
    {
        public static void Read<T>(this IWatchableSnapshot<T> aSnapshot, uint aIndex, uint aCount, Action<IWatchableFragment<T>> aCallback)
        {
            aSnapshot.Read(aIndex, aCount, CancellationToken.None, aCallback);
        }

        public static T ElementAt<T>(this IList<T> aList, uint aIndex)
        {
            return aList[(int)aIndex];
        }
    }

    public class NullSnapshot<T> : IWatchableSnapshot<T>
    {
        public uint Total { get { return 0; } }

        public IEnumerable<uint> Alpha { get { return null; } }

        public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<T>> aCallback)
        {
            // Answers at once, on the caller's thread, with an empty fragment at the requested
            // index whatever the count.
            aCallback(new WatchableFragment<T>(aIndex, Enumerable.Empty<T>()));
        }
    }

    public interface IUpdateableSessionModel<T>
    {
        IWatchable<INeverNull<IWatchableSnapshot<T>>> Snapshot { get; }
        void UpdateSnapshot(IWatchableSnapshot<T> aSnapshot);
    }

    /// <summary>
    /// The latest snapshot of a session; every update, even with the same snapshot, tells the watchers.
    /// </summary>
    public class SessionModel<T> : IUpdateableSessionModel<T>, IDisposable
    {
        private readonly Watchable<INeverNull<IWatchableSnapshot<T>>> iSnapshot;

        public SessionModel(IWatchableThread aThread)
        {
            // Starts from an empty NeverNull, so watchers always get a wrapper even before the
            // first update.
            iSnapshot = new Watchable<INeverNull<IWatchableSnapshot<T>>>(aThread, "Snapshot", new NeverNull<IWatchableSnapshot<T>>());
        }

        public IWatchable<INeverNull<IWatchableSnapshot<T>>> Snapshot { get { return iSnapshot; } }

        public void UpdateSnapshot(IWatchableSnapshot<T> aSnapshot)
        {
            iSnapshot.Update(new NeverNull<IWatchableSnapshot<T>>(aSnapshot));
        }

        public void Dispose()
        {
            iSnapshot.Dispose();
        }
    }

    /// <summary>
    /// Reads a snapshot a page at a time and keeps the latest aCacheSize pages; an item not yet read
    /// is given as aCreateMissingItem() while its page is read. aCleanup is called for each item
    /// dropped from the cache. Used on the watchable thread.
    /// </summary>
    public class SnapshotPager<T> : IDisposable
    {
        private readonly IWatchableThread iThread;
        private readonly IWatchableSnapshot<T> iSnapshot;
        private readonly uint iPageSize;
        private readonly int iCacheSize;
        private readonly Func<T> iCreateMissingItem;
        private readonly Action<T> iCleanup;
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();
        /// <summary>
        /// Maps page number to that page's items.
        /// </summary>
        private readonly Dictionary<uint, List<T>> iPages = new Dictionary<uint, List<T>>();
        /// <summary>
        /// Cached pages ordered from least to most recently used. Its front is evicted first.
        /// </summary>
        private readonly List<uint> iRecent = new List<uint>();
        /// <summary>
        /// Pages requested but not yet arrived, so a page is asked for only once at a time.
        /// </summary>
        private readonly HashSet<uint> iReading = new HashSet<uint>();
        private bool iDisposed;

        public SnapshotPager(IWatchableThread aThread, IWatchableSnapshot<T> aSnapshot, uint aPageSize, int aCacheSize, Func<T> aCreateMissingItem, Action<T> aCleanup)
        {
            iThread = aThread;
            iSnapshot = aSnapshot;
            // Both sizes are clamped to at least 1, which keeps the division in TryGet from being
            // by zero and the eviction loop from emptying the whole cache.
            iPageSize = Math.Max(1, aPageSize);
            iCacheSize = Math.Max(1, aCacheSize);
            iCreateMissingItem = aCreateMissingItem;
            iCleanup = aCleanup;
        }

        internal event Action<uint, IList<T>> PageCached;
        internal event Action<Exception> Error;

        public uint Total { get { return iSnapshot.Total; } }

        internal bool TryGet(uint aIndex, out T aItem)
        {
            // With a page size of 10, index 23 is page 2, offset 3.
            var page = aIndex / iPageSize;
            List<T> items;
            // The second test covers a page that came back with fewer items than the offset, such
            // as a short last page.
            if (iPages.TryGetValue(page, out items) && aIndex - page * iPageSize < items.Count)
            {
                // Moving the page to the end marks it most recently used, so lookups keep it away
                // from eviction.
                iRecent.Remove(page);
                iRecent.Add(page);
                aItem = items[(int)(aIndex - page * iPageSize)];
                return true;
            }
            aItem = default(T);
            return false;
        }

        internal T Get(uint aIndex)
        {
            T item;
            if (TryGet(aIndex, out item))
            {
                return item;
            }
            ReadPage(aIndex / iPageSize);
            return iCreateMissingItem();
        }

        private void ReadPage(uint aPage)
        {
            if (iDisposed || !iReading.Add(aPage))
            {
                return;
            }
            var start = aPage * iPageSize;
            // The last page is shortened: with Total 25 and page size 10, page 2 starts at 20 and
            // reads 5.
            var count = Math.Min(iPageSize, Total - start);
            try
            {
                // The snapshot may call back on any thread, so Schedule moves the result onto the
                // watchable thread before the shared state is touched.
                iSnapshot.Read(start, count, iCancellation.Token, fragment => iThread.Schedule(() => Cached(aPage, fragment)));
            }
            catch (Exception e)
            {
                // Clearing the pending mark lets a later Get request the page again.
                iReading.Remove(aPage);
                Error?.Invoke(e);
            }
        }

        private void Cached(uint aPage, IWatchableFragment<T> aFragment)
        {
            // The pending mark is cleared even after Dispose, before the early return.
            iReading.Remove(aPage);
            if (iDisposed)
            {
                return;
            }
            var items = aFragment.Data.ToList();
            iPages[aPage] = items;
            iRecent.Remove(aPage);
            iRecent.Add(aPage);
            // With a cache size of 2 holding pages 0 and 1, page 2 arriving evicts page 0 and
            // passes each of its items to iCleanup.
            while (iRecent.Count > iCacheSize)
            {
                var oldest = iRecent[0];
                iRecent.RemoveAt(0);
                foreach (var item in iPages[oldest])
                {
                    iCleanup(item);
                }
                iPages.Remove(oldest);
            }
            // Reports the fragment's Index, the first item's position, not the page number.
            // VirtualSnapshot adds each item's offset to it.
            PageCached?.Invoke(aFragment.Index, items);
        }

        public void Dispose()
        {
            iDisposed = true;
            // Cancels outstanding reads. A callback that still comes is scheduled but returns
            // early in Cached because iDisposed is set.
            iCancellation.Cancel();
            foreach (var item in iPages.Values.SelectMany(p => p))
            {
                iCleanup(item);
            }
            iPages.Clear();
        }
    }

    public interface IVirtualSnapshot<T> : IList<T>, INotifyCollectionChanged
    {
        event EventHandler<uint> ItemCached;
    }

    /// <summary>
    /// A read-only list over a pager: reading an item not yet cached gives a stand-in and asks for its
    /// page; when the page arrives each of its items is reported as replaced and as cached.
    /// </summary>
    public class VirtualSnapshot<T> : IVirtualSnapshot<T>, IDisposable
    {
        private readonly SnapshotPager<T> iPager;
        private readonly ohLog.ILog iLog;
        private readonly Action<Exception> iErrorCallback;
        private readonly int iCount;
        private bool iDisposed;

        public VirtualSnapshot(IWatchableThread aThread, SnapshotPager<T> aPager, ohLog.ILog aLog, Action<Exception> aErrorCallback)
        {
            iPager = aPager;
            iLog = aLog;
            iErrorCallback = aErrorCallback;
            // Count is fixed from Total when the wrapper is built.
            iCount = (int)aPager.Total;
            iPager.PageCached += PageCached;
            iPager.Error += Error;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event EventHandler<uint> ItemCached;

        public int Count { get { return iCount; } }

        public bool IsReadOnly { get { return true; } }

        public T this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= iCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(aIndex));
                }
                return iPager.Get((uint)aIndex);
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The index of a cached item, or -1.
        /// </summary>
        public int IndexOf(T aItem)
        {
            // Looks only at cached items through TryGet, so it never starts a read. Each hit also
            // refreshes that page's recency.
            for (int i = 0; i < iCount; i++)
            {
                T item;
                if (iPager.TryGet((uint)i, out item) && EqualityComparer<T>.Default.Equals(item, aItem))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool Contains(T aItem)
        {
            return IndexOf(aItem) >= 0;
        }

        public void CopyTo(T[] aArray, int aIndex)
        {
            for (int i = 0; i < iCount; i++)
            {
                aArray[aIndex + i] = this[i];
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < iCount; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T aItem) { throw new NotSupportedException(); }
        public void Clear() { throw new NotSupportedException(); }
        public void Insert(int aIndex, T aItem) { throw new NotSupportedException(); }
        public bool Remove(T aItem) { throw new NotSupportedException(); }
        public void RemoveAt(int aIndex) { throw new NotSupportedException(); }

        private void PageCached(uint aIndex, IList<T> aItems)
        {
            if (iDisposed)
            {
                return;
            }
            for (int i = 0; i < aItems.Count; i++)
            {
                var index = aIndex + (uint)i;
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, aItems[i], default(T), (int)index));
                ItemCached?.Invoke(this, index);
            }
        }

        private void Error(Exception aException)
        {
            // A failed page request is logged and then handed to the optional callback.
            iLog.Write("VirtualSnapshot: read failed", aException);
            iErrorCallback?.Invoke(aException);
        }

        /// <summary>
        /// Only unsubscribes. The pager is not disposed here.
        /// </summary>
        public void Dispose()
        {
            iDisposed = true;
            iPager.PageCached -= PageCached;
            iPager.Error -= Error;
        }
    }
}
