/*
 * Two ISnapshot implementations. Snapshot passes every read to a supplied function and reports a
 * fixed total. ListSnapshot serves ranges from an in-memory list and converts each item with a
 * cast function. Neither reports alpha indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyreTro.MediaEndpoint.Support
{
    public class Snapshot<TSource, TDest> : ISnapshot<TDest>
    {
        /// <summary>
        /// Takes index, count, token, and the data, error and modified callbacks in the same order
        /// as Read.
        /// </summary>
        private Action<uint, uint, CancellationToken, Action<IFragment<TDest>>, Action<Exception>, Action> iReadFunction;

        public Snapshot(uint aTotal, Action<uint, uint, CancellationToken, Action<IFragment<TDest>>, Action<Exception>, Action> aReadFunction)
        {
            Total = aTotal;
            iReadFunction = aReadFunction;
        }

        public uint Total { get; }

        public IEnumerable<uint> Alpha => null;

        public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IFragment<TDest>> aCallback, Action<Exception> aErrorCallback, Action aModifiedCallback)
        {
            iReadFunction(aIndex, aCount, aCancellationToken, aCallback, aErrorCallback, aModifiedCallback);
        }
    }
    
    public class ListSnapshot<TSource, TDest> : ISnapshot<TDest>
    {
        private readonly IList<TSource> iList;
        private readonly Func<TSource, TDest> iCastFn;

        public ListSnapshot(IList<TSource> aList, Func<TSource, TDest> aCastFn)
        {
            iList = aList;
            iCastFn = aCastFn;

            // A null list gives a Total of 0.
            var total = aList == null ? 0 : aList.Count;

            Total = (uint)total;
        }
        
        public uint Total { get; }

        /// <summary>
        /// Never assigned here, so it stays null.
        /// </summary>
        public string ETag { get; }

        public IEnumerable<uint> Alpha => null;

        public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IFragment<TDest>> aCallback, Action<Exception> aErrorCallback, Action aModifiedCallback)
        {
            // Select is lazy: items are converted, and the list is read, only when the fragment's
            // data is enumerated. The token and the error and modified callbacks are not used.
            aCallback(new Fragment<TDest>(aIndex, iList.Skip((int)aIndex).Take((int)aCount).Select(item => iCastFn(item))));
        }
    }    
}
