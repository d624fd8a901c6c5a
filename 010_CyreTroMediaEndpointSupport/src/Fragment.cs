/*
 * Read-only pairing of a fragment's starting index with its items, as handed to snapshot read
 * callbacks.
 */
using System.Collections.Generic;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public class Fragment<T> : IFragment<T>
    {
        public Fragment(uint aIndex, IEnumerable<T> aData)
        {
            Index = aIndex;
            Data = aData;
        }

        public uint Index { get; }

        public IEnumerable<T> Data { get; }
    }
}
