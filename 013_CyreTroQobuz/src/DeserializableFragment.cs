/*
 * One page of a list: total count, page limit and offset, and items that can each receive the
 * client.
 */
using System.Collections.Generic;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    class DeserializableFragment<T>
        where T : IDeserializable<QobuzClient>
    {
        public uint Total { get; set; }
        public uint Limit { get; set; }
        public uint Offset { get; set; }
        public List<T> Items { get; set; }
    }
}
