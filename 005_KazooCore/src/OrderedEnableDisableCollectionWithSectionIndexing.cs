/*
 * Keeps items grouped into ascending numbered sections, plus a second list of only the enabled
 * ones in the same relative order, both exposed as watchable ordered collections. A private lookup
 * list mirrors the full list position by position and records each item's section and enabled
 * flag. Add, SetEnabled and Remove update the lookup and both watchable lists together, then
 * EnsureConsistent asserts that all three still agree. Positions in the enabled list are derived
 * from the lookup, so the lookup must be updated before they are computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

using ohLog;


namespace Kazoo.Core
{
    // Maintains an ordered collection of items
    // Certain collection items may be disabled (and thus won't be present in the Enabled collection).
    internal class OrderedEnableDisableCollectionWithSectionIndexing<T> : IDisposable
    {
        /// <summary>
        /// One entry per item, kept at the same index as the item in the full list.
        /// </summary>
        private class ItemLookup<TItem>
        {
            public uint SectionIndex { get; set; }
            public bool Enabled { get; set; }
            public TItem Item { get; set; }
        }

        private readonly WatchableOrdered<T> iAllItems;
        private readonly WatchableOrdered<T> iEnabledItems;
        private readonly IList<ItemLookup<T>> iLookup;
        private readonly ILog iLog;

        public OrderedEnableDisableCollectionWithSectionIndexing(IWatchableThread aThread, ILog aLog)
        {
            iAllItems = new WatchableOrdered<T>(aThread);
            iEnabledItems = new WatchableOrdered<T>(aThread);
            iLookup = new List<ItemLookup<T>>();
            iLog = aLog;
        }

        public IWatchableOrdered<T> AllItems
        {
            get
            {
                return iAllItems;
            }
        }

        public IWatchableOrdered<T> EnabledItems
        {
            get
            {
                return iEnabledItems;
            }
        }

        public T Find(Func<T, bool> aPredicate)
        {
            // SingleOrDefault throws if more than one item matches, so the predicate must match at
            // most one item.
            return iAllItems.Values.SingleOrDefault(aPredicate);
        }

        public void Add(T aItem, bool aEnabled, uint aSectionIndex, bool aPrependToSection)
        {
            // An item may appear only once, and the lookup is searched by Equals.
            Do.Assert(Find(aItem) == null);
            int idxOfInsert = FindInsertIndex(aItem, aSectionIndex, aPrependToSection);

            iAllItems.Add(aItem, (uint)idxOfInsert);

            // The entry goes in at the same index as in the full list. It must be in place before
            // FindInsertEnabledIndex runs, because that method finds the item in the lookup.
            iLookup.Insert(
                idxOfInsert,
                new ItemLookup<T>
                {
                    Item = aItem,
                    Enabled = aEnabled,
                    SectionIndex = aSectionIndex
                }
            );

            if (aEnabled)
            {
                uint idxOfInsertEnabled = (uint)FindInsertEnabledIndex(aItem);
                iEnabledItems.Add(aItem, idxOfInsertEnabled);
            }

            EnsureConsistent();
        }

        public void SetEnabled(T aItem, bool aEnabled)
        {
            var find = Find(aItem);
            Do.Assert(find != null);

            if (find.Enabled != aEnabled)
            {
                if (aEnabled)
                {
                    uint idxOfInsert = (uint)FindInsertEnabledIndex(aItem);
                    iEnabledItems.Add(aItem, idxOfInsert);
                }
                else
                {
                    iEnabledItems.Remove(aItem);
                }

                // The flag is set after the index is computed. The count only looks at entries
                // before the item, so this order does not change the result.
                find.Enabled = aEnabled;   
            }

            EnsureConsistent();
        }

        public void Remove(T aItem)
        {
            var find = Find(aItem);
            Do.Assert(find != null);

            iAllItems.Remove(aItem);

            if (find.Enabled)
            {
                iEnabledItems.Remove(aItem);   
            }

            iLookup.Remove(find);

            EnsureConsistent();
        }

        /// <summary>
        /// Asserts three things: lookup entries are sorted by section, with ties keeping their
        /// current order; they match the full list item for item; and the enabled entries match the
        /// enabled list.
        /// </summary>
        private void EnsureConsistent()
        {
            var lookupWithIndex = iLookup.Select((itm, idx) => new { LookupItem = itm, Index = idx });
            var enabledLookupWithIndex = iLookup.Where(itm => itm.Enabled).Select((itm, idx) => new { LookupItem = itm, Index = idx });

            var query =
                from itm in lookupWithIndex
                orderby itm.LookupItem.SectionIndex, itm.Index
                select itm;

            Do.Assert(lookupWithIndex.SequenceEqual(query));
            Do.Assert(lookupWithIndex.Select(i => i.LookupItem.Item).SequenceEqual(iAllItems.Values));
            Do.Assert(enabledLookupWithIndex.Select(i => i.LookupItem.Item).SequenceEqual(iEnabledItems.Values));
        }

        private int FindInsertIndex(T aItem, uint aSectionIndex, bool aPrependToSection)
        {
            int idxOfInsert = 0;
            // Entries are sorted by section, so the last one from an earlier section marks where
            // this section starts. For sections 0,0,1,2, a new section-1 item starts at 2, and
            // appending adds the one existing section-1 entry to give 3.
            var find = iLookup.LastOrDefault(t => t.SectionIndex < aSectionIndex);
            if (find != null)
            {
                idxOfInsert = iLookup.IndexOf(find) + 1;
            }

            if (!aPrependToSection)
            {
                return idxOfInsert + iLookup.Count(t => t.SectionIndex == aSectionIndex);
            }

            return idxOfInsert;
        }

        private int FindInsertEnabledIndex(T aItem)
        {
            var find = Find(aItem);
            Do.Assert(find != null);

            int index = iLookup.IndexOf(find);

            // The number of enabled entries ahead of the item is its position in the enabled list.
            return iLookup.Where(t => t.Enabled && iLookup.IndexOf(t) < index).Count();        
        }

        private ItemLookup<T> Find(T aItem)
        {
            // Returns null when the item is absent and throws if it appears more than once.
            return iLookup.SingleOrDefault(t => t.Item.Equals(aItem));
        }

        private void Log(string aMessage)
        {
            if (iLog != null)
            {
                iLog.Write(aMessage);
            }
        }

        public void Dispose()
        {
            iLookup.Clear();
            iEnabledItems.Clear();
            iEnabledItems.Dispose();
            iAllItems.Clear();
            iAllItems.Dispose();
        }

    }
}
