/*
 * Presents a fixed array of leading items followed by the items of a VirtualSnapshot as one
 * read-only list, with lazy conversion. Indexes below the array length read the array. Higher
 * indexes are shifted down into the snapshot, converted with the supplied function and cached per
 * index. The snapshot's change events are re-raised as this list's events. For Replace events, the
 * stale cache entries are evicted first, and the event's indexes are shifted by the array length.
 * Every mutating member and enumeration throws NotSupportedException, so callers use Count and the
 * indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class VirtualListAdapter<TDest, TSource> : IList<TDest>, ICollection<TDest>, IEnumerable<TDest>, IEnumerable, IList, ICollection, INotifyCollectionChanged
    {
        private readonly TDest[] iDefaultList;
        private readonly VirtualSnapshot<TSource> iSnapshot;
        /// <summary>
        /// Called with this adapter, the overall list index (leading items included) and the
        /// snapshot item at that position.
        /// </summary>
        private readonly Func<VirtualListAdapter<TDest, TSource>, int, TSource, TDest> iFunc;
        /// <summary>
        /// Keyed by overall list index, not snapshot index. It only holds results for positions
        /// whose snapshot item was not the default value.
        /// </summary>
        private readonly Dictionary<int, TDest> iCache;
        /// <summary>
        /// Computed once in the constructor; later snapshot events never change it.
        /// </summary>
        private readonly int iCount;

        /// <summary>
        /// Array-only list: there is no snapshot, and the converter returns default. Reading an
        /// index at or past the array length reaches the Do.Assert on a null snapshot.
        /// </summary>
        public VirtualListAdapter(TDest[] aDefaultList) : this(aDefaultList, null, (s, i, u) => default(TDest))
        {
        }

        /// <summary>
        /// With an empty leading array, list indexes and snapshot indexes are the same.
        /// </summary>
        public VirtualListAdapter(VirtualSnapshot<TSource> aSnapshot, Func<VirtualListAdapter<TDest, TSource>, int, TSource, TDest> aFunc)
        : this(new TDest[0], aSnapshot, aFunc)
        {
        }

        public VirtualListAdapter(TDest[] aDefaultList, VirtualSnapshot<TSource> aSnapshot, Func<VirtualListAdapter<TDest, TSource>, int, TSource, TDest> aFunc)
        {
            iDefaultList = aDefaultList;
            iSnapshot = aSnapshot;
            iFunc = aFunc;
            iCache = new Dictionary<int, TDest>();
            iCount = aDefaultList.Length + (aSnapshot == null ? 0 : aSnapshot.Count);
            if (iSnapshot != null)
            {
                // Snapshot events go through RaiseCollectionChanged so Replace indexes can be
                // remapped before listeners see them.
                iSnapshot.CollectionChanged += (sender, e) => RaiseCollectionChanged(e);
            }
        }

        #region INotifyCollectionChanged implementation

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion
        public TDest this[int index]
        {
            get
            {
                // A negative index gives the default value rather than an exception.
                if (index < 0)
                {
                    return default(TDest);
                }
                if (index < iDefaultList.Length)
                {
                    return iDefaultList[index];
                }
                // A cached value is returned without consulting the snapshot, until a Replace
                // event evicts it.
                if (iCache.ContainsKey(index))
                {
                    return iCache[index];
                }
                Do.Assert(iSnapshot != null);
                // With 2 leading items, list index 5 reads snapshot index 3.
                int sindex = index - iDefaultList.Length;
                TSource item = iSnapshot[sindex];
                // A default snapshot item yields default and is not cached, so the next read of
                // this index asks the snapshot again.
                if (EqualityComparer<TSource>.Default.Equals(item, default(TSource)))
                {
                    return default(TDest);
                }
                // The result is stored so later reads of this index skip the conversion.
                TDest val = iFunc(this, index, item);
                iCache[index] = val;
                return val;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public int Count
        {
            get { return iCount; }
        }

        protected void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            // Replace events describe snapshot positions, so the cache and the event are both
            // translated into list positions; every other action is forwarded with its indexes
            // unchanged.
            if (args.Action == NotifyCollectionChangedAction.Replace)
            {
                int offset = iDefaultList.Length;
                // With 2 leading items, a replace of 2 items at snapshot index 3 evicts cache keys
                // 5 and 6.
                foreach (int k in Enumerable.Range(args.NewStartingIndex + offset, args.NewItems.Count))
                {
                    iCache.Remove(k);
                }
                // The new items are read back through the indexer, so they are converted and
                // cached again. The old items become default placeholders that only keep the
                // count. The starting index is shifted by the leading-array length.
                args = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                                                            (from i in Enumerable.Range(args.NewStartingIndex + offset, args.NewItems.Count) select this[i]).ToList(),
                                                            (from i in Enumerable.Range(args.OldStartingIndex, args.OldItems.Count) select default(TDest)).ToList(),
                                                                                            args.NewStartingIndex + offset);
            }

            if (CollectionChanged != null)
            {
                CollectionChanged(this, args);
            }
        }

        #region IList implementation

        public int Add(object value)
        {
            throw new NotSupportedException();
        }

        public bool Contains(object value)
        {
            throw new NotSupportedException();
        }

        public int IndexOf(object value)
        {
            // Only the leading array is searched, so snapshot-backed items always give -1.
            return Array.IndexOf(iDefaultList, value);
        }

        public void Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        public void Remove(object value)
        {
            throw new NotSupportedException();
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region IList implementation

        public int IndexOf(TDest item)
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, TDest item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public void Add(TDest item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(TDest item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(TDest[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(TDest item)
        {
            throw new NotSupportedException();
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        #endregion

        #region IEnumerable implementation

        /// <summary>
        /// Enumeration is unsupported; consumers walk the list with Count and the indexer.
        /// </summary>
        public IEnumerator<TDest> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
