/*
 * Defines a parameterless SnapshotModifiedException, plus a list-backed snapshot that serves
 * ranges of an in-memory list as ListFragment results without converting items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyreTro.MediaEndpoint.Support
{

    public class SnapshotModifiedException : Exception
    {
        public SnapshotModifiedException()
        {
        }

    }
 
    internal class ListFragment<T> : IFragment<T>
    {
        private readonly IEnumerable<T> iItems;
        private readonly uint iIndex;

        public ListFragment(uint aIndex, IEnumerable<T> aItems)
        {
            iIndex = aIndex;
            iItems = aItems;
        }

        public IEnumerable<T> Data => iItems;

        public uint Index => iIndex;
    }

    /// <summary>
    /// Distinct from the two-parameter ListSnapshot; items are returned as they are.
    /// </summary>
    public class ListSnapshot<T> : ISnapshot<T>
    {
        private readonly IList<T> iList;

        public ListSnapshot(IList<T> aList)
        {
            iList = aList;
            // A null list gives a Total of 0.
            var total = aList == null ? 0 : aList.Count;

            Total = (uint)total;
        }

        public uint Total { get; }
        
        public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IFragment<T>> aCallback, Action<Exception> aErrorCallback, Action aModifiedCallback)
        {
            // Skip and Take are lazy, so the list is read only when the fragment is enumerated; an
            // index past the end gives an empty fragment.
            aCallback(new ListFragment<T>(aIndex, iList.Skip((int)aIndex).Take((int)aCount)));
        }
    }

}
