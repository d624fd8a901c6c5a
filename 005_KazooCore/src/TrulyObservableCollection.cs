/*
 * Makes collection bindings also hear about changes inside the items, not only additions and
 * removals. TrulyObservableCollection hooks PropertyChanged on items as they enter and unhooks
 * them as they leave. It records each changed item in a set and signals a ModeratorMaxRate built
 * with kTimeout, whose callback schedules the dispatch on the watchable thread. The dispatch
 * raises one Replace per changed item, or one Reset when more than a tenth of the items changed.
 * TrulyObservableVirtualListAdapter uses the same hooking and moderation, but every dispatch
 * raises a Reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class TrulyObservableCollection<T> : ObservableCollection<T>, IDisposable where T : INotifyPropertyChanged
    {
        private const uint kTimeout = 50;
        private readonly IModerator iModerator;
        /// <summary>
        /// A set, so several changes to one item between dispatches give a single notification.
        /// </summary>
        private HashSet<T> UpdatedItems { get; } = new HashSet<T>();

        public TrulyObservableCollection(IWatchableThread aThread)
        {
            iModerator = new ModeratorMaxRate(kTimeout, () => aThread.Schedule(() => DispatchUpdatedItems()));
            // The collection listens to its own changes so that it can hook items on entry and
            // unhook them on removal.
            CollectionChanged += HandleCollectionChanged;
        }

        public void Dispose()
        {
            iModerator.Dispose();
            UpdatedItems.Clear();
        }

        protected override void ClearItems()
        {
            // Clear raises a Reset without OldItems, so the items are unhooked here first.
            foreach(T item in this)
            {
                item.PropertyChanged -= HandleItemPropertyChanged;
            }
            base.ClearItems();
        }

        private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.NewItems != null)
            {
                foreach(INotifyPropertyChanged item in e.NewItems.OfType<INotifyPropertyChanged>())
                {
                    item.PropertyChanged += HandleItemPropertyChanged;
                }
            }
            if(e.OldItems != null)
            {
                foreach(INotifyPropertyChanged item in e.OldItems.OfType<INotifyPropertyChanged>())
                {
                    item.PropertyChanged -= HandleItemPropertyChanged;
                    // Removed items are also taken out of the pending set, so no Replace is raised
                    // for an item that has gone.
                    UpdatedItems.Remove((T)item);
                }
            }

            if(e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A Reset means every earlier pending change is covered.
                UpdatedItems.Clear();
            }
        }

        private void HandleItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdatedItems.Add((T)sender);
            iModerator.Signal();
        }

        private void DispatchUpdatedItems()
        {
            // Only the items copied here are removed from the set, and the list copy fixes the
            // indexes that are reported.
            var updatedItems = new List<T>(UpdatedItems);
            var items = this.ToList();
            UpdatedItems.ExceptWith(updatedItems);

            if(updatedItems.Count == 0)
            {
                return;
            }

            // Integer division: with 30 items the limit is 3, so 4 changed items give a Reset and
            // 3 give three Replace events; with fewer than 10 items the limit is 0, so any change
            // gives a Reset.
            if(updatedItems.Count > items.Count / 10)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                return;
            }

            int index = -1;
            foreach(var item in updatedItems)
            {
                // Items that are no longer in the collection give -1 and are skipped.
                index = items.IndexOf(item);
                if(index > -1)
                {
                    // The same item is passed as old and new, so a bound view redraws only that
                    // row.
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, item, index));
                }
            }
        }
    }

    public class TrulyObservableVirtualListAdapter<T, U> : VirtualListAdapter<T, U>, IDisposable where T : INotifyPropertyChanged
    {
        private const uint kTimeout = 50;
        private Func<VirtualListAdapter<T, U>, int, U, T> iFunc;
        private readonly IModerator iModerator;

        /// <summary>
        /// Without a snapshot the base gets null, and the item factory only returns default(T).
        /// </summary>
        public TrulyObservableVirtualListAdapter(IWatchableThread aThread, T[] aDefaultList)
            : this(aThread, aDefaultList, null, (s, i, b) => default(T))
        {
        }

        public TrulyObservableVirtualListAdapter(IWatchableThread aThread, VirtualSnapshot<U> aSnapshot, Func<VirtualListAdapter<T, U>, int, U, T> aFunc)
            : this(aThread, new T[] { }, aSnapshot, aFunc)
        {
        }

        /// <summary>
        /// The base needs its factory inside the constructor call, where this is not yet available,
        /// so the static Trampoline casts the sender back and reaches iFunc through Callback.
        /// </summary>
        public TrulyObservableVirtualListAdapter(IWatchableThread aThread, T[] aDefaultList, VirtualSnapshot<U> aSnapshot, Func<VirtualListAdapter<T, U>, int, U, T> aFunc)
            : base(aDefaultList, aSnapshot, Trampoline)
        {
            iFunc = aFunc;
            // Any item property change ends, through the moderator, in a Reset raised on the
            // watchable thread.
            iModerator = new ModeratorMaxRate(kTimeout, () => aThread.Schedule(() => RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset))));
            CollectionChanged += HandleCollectionChanged;
        }

        public void Dispose()
        {
            iModerator.Dispose();
        }

        static private T Trampoline(VirtualListAdapter<T, U> aSender, int aIndex, U aItem)
        {
            return (aSender as TrulyObservableVirtualListAdapter<T, U>).Callback(aIndex, aItem);
        }

        private T Callback(int aIndex, U aItem)
        {
            return iFunc(this, aIndex, aItem);
        }

        private void HandleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.NewItems != null)
            {
                // The items are copied with ToList before they are hooked.
                foreach(INotifyPropertyChanged item in e.NewItems.OfType<INotifyPropertyChanged>().ToList())
                {
                    item.PropertyChanged += HandleItemPropertyChanged;
                }
            }
            if(e.OldItems != null)
            {
                foreach(INotifyPropertyChanged item in e.OldItems.OfType<INotifyPropertyChanged>().ToList())
                {
                    item.PropertyChanged -= HandleItemPropertyChanged;
                }
            }
        }

        private void HandleItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            iModerator.Signal();
        }
    }
}
