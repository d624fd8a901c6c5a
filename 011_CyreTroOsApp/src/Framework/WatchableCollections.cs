/*
 * Keeps lists whose owning thread tells watchers of every change. WatchableOrdered keeps items at
 * indices and reports add, move and remove with positions. WatchableUnordered keeps a bag of items
 * and reports only adds and removes. Every change and every watcher call must happen on the owning
 * thread, because each method starts with Assert. The extensions turn either kind into an action
 * or an observable that receives the whole item list. The action wrapper is told of each change
 * and re-reads Values, so it always passes a fresh array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.Os.App
{
    /// <summary>
    /// The owner calls OrderedOpen first, then one OrderedAdd per existing item, then
    /// OrderedInitialised. After that it calls OrderedAdd, OrderedMove or OrderedRemove as changes
    /// happen, and OrderedClose when the watcher is removed.
    /// </summary>
    public interface IOrderedWatcher<T>
    {
        void OrderedOpen();
        void OrderedInitialised();
        void OrderedAdd(T aItem, uint aIndex);
        void OrderedMove(T aItem, uint aFrom, uint aTo);
        void OrderedRemove(T aItem, uint aIndex);
        void OrderedClose();
    }

    /// <summary>
    /// A list owned by a watchable thread. A new watcher is opened, given every item with its index
    /// and told it is initialised; then it hears of each add, move and remove.
    /// </summary>
    public interface IWatchableOrdered<T> : IWatchableThread
    {
        IEnumerable<T> Values { get; }
        void AddWatcher(IOrderedWatcher<T> aWatcher);
        void RemoveWatcher(IOrderedWatcher<T> aWatcher);
    }

    public interface IUnorderedWatcher<T>
    {
        void UnorderedOpen();
        void UnorderedInitialised();
        void UnorderedAdd(T aItem);
        void UnorderedRemove(T aItem);
        void UnorderedClose();
    }

    public interface IWatchableUnordered<T> : IWatchableThread
    {
        IEnumerable<T> Values { get; }
        void AddWatcher(IUnorderedWatcher<T> aWatcher);
        void RemoveWatcher(IUnorderedWatcher<T> aWatcher);
    }

    /// <summary>
    /// Each watcher list is walked through a copy, so a watcher may add or remove watchers from
    /// inside a callback.
    /// </summary>
    public class WatchableOrdered<T> : WatchableBase, IWatchableOrdered<T>, IDisposable
    {
        private readonly List<T> iItems = new List<T>();
        private readonly List<IOrderedWatcher<T>> iWatchers = new List<IOrderedWatcher<T>>();

        public WatchableOrdered(IWatchableThread aThread) : base(aThread)
        {
        }

        /// <summary>
        /// ToArray copies the list, so a caller may hold or enumerate the result while the list
        /// changes.
        /// </summary>
        public IEnumerable<T> Values { get { return iItems.ToArray(); } }

        public void Add(T aItem, uint aIndex)
        {
            Assert();
            // The index is the item's position after insertion. For example, [a,b] with Add(c,1)
            // becomes [a,c,b] and watchers hear index 1. An index above Count throws before any
            // watcher is told.
            iItems.Insert((int)aIndex, aItem);
            // The item is already in iItems here. A watcher added from inside a callback therefore
            // gets it during its replay and is not told again by this loop. Watchers removed
            // meanwhile are skipped.
            foreach (var watcher in iWatchers.ToArray().Where(iWatchers.Contains))
            {
                watcher.OrderedAdd(aItem, aIndex);
            }
        }

        public void Move(T aItem, uint aIndex)
        {
            Assert();
            // IndexOf finds the first equal item. If the item is missing, the -1 becomes
            // uint.MaxValue, which casts back to -1, so RemoveAt throws.
            var from = (uint)iItems.IndexOf(aItem);
            iItems.RemoveAt((int)from);
            // aIndex counts positions after the removal. For example, [a,b,c] with Move(a,2) gives
            // [b,c] and then [b,c,a], and watchers hear from 0 to 2.
            iItems.Insert((int)aIndex, aItem);
            foreach (var watcher in iWatchers.ToArray().Where(iWatchers.Contains))
            {
                watcher.OrderedMove(aItem, from, aIndex);
            }
        }

        public void Remove(T aItem)
        {
            Assert();
            var index = iItems.IndexOf(aItem);
            // Removing an item that is not present does nothing and tells no one.
            if (index < 0)
            {
                return;
            }
            iItems.RemoveAt(index);
            foreach (var watcher in iWatchers.ToArray().Where(iWatchers.Contains))
            {
                watcher.OrderedRemove(aItem, (uint)index);
            }
        }

        public void Clear()
        {
            Assert();
            // Removing from the end keeps every other item at its index. For example, [a,b,c]
            // sends removes at 2, then 1, then 0.
            while (iItems.Count > 0)
            {
                Remove(iItems[iItems.Count - 1]);
            }
        }

        public void AddWatcher(IOrderedWatcher<T> aWatcher)
        {
            Assert();
            iWatchers.Add(aWatcher);
            aWatcher.OrderedOpen();
            // The replay numbers items 0, 1, 2, and so on, so a watcher that inserts at each index
            // rebuilds the same order.
            uint index = 0;
            foreach (var item in iItems.ToArray())
            {
                aWatcher.OrderedAdd(item, index++);
            }
            aWatcher.OrderedInitialised();
        }

        public void RemoveWatcher(IOrderedWatcher<T> aWatcher)
        {
            Assert();
            // OrderedClose is called only if the watcher was registered. A watcher added twice
            // needs two removals.
            if (iWatchers.Remove(aWatcher))
            {
                aWatcher.OrderedClose();
            }
        }

        /// <summary>
        /// Dispose sends no OrderedClose or OrderedRemove and does not check the thread.
        /// </summary>
        public virtual void Dispose()
        {
            iWatchers.Clear();
            iItems.Clear();
        }
    }

    /// <summary>
    /// Items are appended in arrival order. Remove takes the first item equal under the default
    /// comparer and tells watchers only if one was found.
    /// </summary>
    public class WatchableUnordered<T> : WatchableBase, IWatchableUnordered<T>, IDisposable
    {
        private readonly List<T> iItems = new List<T>();
        private readonly List<IUnorderedWatcher<T>> iWatchers = new List<IUnorderedWatcher<T>>();

        public WatchableUnordered(IWatchableThread aThread) : base(aThread)
        {
        }

        public IEnumerable<T> Values { get { return iItems.ToArray(); } }

        public void Add(T aItem)
        {
            Assert();
            iItems.Add(aItem);
            foreach (var watcher in iWatchers.ToArray().Where(iWatchers.Contains))
            {
                watcher.UnorderedAdd(aItem);
            }
        }

        public void Remove(T aItem)
        {
            Assert();
            if (iItems.Remove(aItem))
            {
                foreach (var watcher in iWatchers.ToArray().Where(iWatchers.Contains))
                {
                    watcher.UnorderedRemove(aItem);
                }
            }
        }

        public void AddWatcher(IUnorderedWatcher<T> aWatcher)
        {
            Assert();
            iWatchers.Add(aWatcher);
            aWatcher.UnorderedOpen();
            foreach (var item in iItems.ToArray())
            {
                aWatcher.UnorderedAdd(item);
            }
            aWatcher.UnorderedInitialised();
        }

        public void RemoveWatcher(IUnorderedWatcher<T> aWatcher)
        {
            Assert();
            if (iWatchers.Remove(aWatcher))
            {
                aWatcher.UnorderedClose();
            }
        }

        public virtual void Dispose()
        {
            iWatchers.Clear();
            iItems.Clear();
        }
    }

    public static class WatchableCollectionExtensions
    {
        /// <summary>
        /// Calls the action with all the items once the watcher is initialised and again after each change.
        /// </summary>
        public static IDisposable CreateWatcher<T>(this IWatchableOrdered<T> aWatchable, Action<IEnumerable<T>> aAction)
        {
            // The constructor registers the watcher at once, so this must run on the collection's
            // thread.
            return new ActionWatcher<T>(aWatchable, aAction);
        }

        public static IDisposable CreateWatcher<T>(this IWatchableUnordered<T> aWatchable, Action<IEnumerable<T>> aAction)
        {
            return new ActionWatcher<T>(aWatchable, aAction);
        }

        /// <summary>
        /// Each subscription builds its own action watcher on the collection's thread. The first
        /// value it receives is the full list.
        /// </summary>
        public static IObservable<IEnumerable<T>> ToObservable<T>(this IWatchableOrdered<T> aWatchable)
        {
            return new WatchableObservable<IEnumerable<T>>(aWatchable, a => aWatchable.CreateWatcher(a));
        }

        public static IObservable<IEnumerable<T>> ToObservable<T>(this IWatchableUnordered<T> aWatchable)
        {
            return new WatchableObservable<IEnumerable<T>>(aWatchable, a => aWatchable.CreateWatcher(a));
        }

        /// <summary>
        /// Adds the item after every item whose name is ordinally less than or equal to its own.
        /// </summary>
        internal static void AddByName<T>(this WatchableOrdered<T> aList, T aItem, Func<T, string> aName)
        {
            // Each existing item whose name is ordinally less than or equal to the new name moves
            // the insert point one further. For example, names [a,c,c,e] plus "c" counts 3, so the
            // new item goes after both c's. The result is sorted only if the list already was.
            aList.Add(aItem, (uint)aList.Values.Count(i => string.CompareOrdinal(aName(i), aName(aItem)) <= 0));
        }

        /// <summary>
        /// The collection has already applied a change when it tells the watcher, so each call
        /// passes its current items (Values is a fresh array).
        /// </summary>
        private class ActionWatcher<T> : IOrderedWatcher<T>, IUnorderedWatcher<T>, IDisposable
        {
            /// <summary>
            /// These delegates bind to whichever collection built the watcher, so one class serves
            /// both the ordered and unordered kinds.
            /// </summary>
            private readonly Func<IEnumerable<T>> iValues;
            private readonly Action iRemove;
            private readonly Action<IEnumerable<T>> iAction;
            /// <summary>
            /// While false, the replayed adds are ignored. For three items, the action runs once,
            /// at Initialised, with all three.
            /// </summary>
            private bool iInitialised;
            private bool iDisposed;

            public ActionWatcher(IWatchableOrdered<T> aWatchable, Action<IEnumerable<T>> aAction)
            {
                iValues = () => aWatchable.Values;
                iRemove = () => aWatchable.RemoveWatcher(this);
                iAction = aAction;
                // Registration comes last, so the fields are set before the replay calls back into
                // this object.
                aWatchable.AddWatcher(this);
            }

            public ActionWatcher(IWatchableUnordered<T> aWatchable, Action<IEnumerable<T>> aAction)
            {
                iValues = () => aWatchable.Values;
                iRemove = () => aWatchable.RemoveWatcher(this);
                iAction = aAction;
                aWatchable.AddWatcher(this);
            }

            public void OrderedOpen()
            {
            }

            public void OrderedInitialised()
            {
                iInitialised = true;
                Changed();
            }

            public void OrderedAdd(T aItem, uint aIndex)
            {
                Changed();
            }

            public void OrderedMove(T aItem, uint aFrom, uint aTo)
            {
                Changed();
            }

            public void OrderedRemove(T aItem, uint aIndex)
            {
                Changed();
            }

            public void OrderedClose()
            {
            }

            public void UnorderedOpen()
            {
            }

            public void UnorderedInitialised()
            {
                iInitialised = true;
                Changed();
            }

            public void UnorderedAdd(T aItem)
            {
                Changed();
            }

            public void UnorderedRemove(T aItem)
            {
                Changed();
            }

            public void UnorderedClose()
            {
            }

            private void Changed()
            {
                if (iInitialised)
                {
                    // iValues reads Values, which is a fresh copy of the items after the change.
                    iAction(iValues());
                }
            }

            public void Dispose()
            {
                // The flag makes a second Dispose a no-op, so RemoveWatcher runs once.
                if (!iDisposed)
                {
                    iDisposed = true;
                    iRemove();
                }
            }
        }
    }
}
