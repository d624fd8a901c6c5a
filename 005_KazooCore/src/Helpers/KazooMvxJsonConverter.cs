/*
 * Routes MvvmCross's JSON conversion through SupportJsonSerialization. Both string overloads of
 * DeserializeObject and SerializeObject delegate to it. The stream overload always throws
 * NotSupportedException, so callers must supply text rather than a stream.
 */
using MvvmCross.Platform.Platform;
using System;
using System.IO;

namespace Kazoo.Core.Helpers
{
    public class KazooMvxJsonConverter : IMvxJsonConverter
    {
        public KazooMvxJsonConverter()
        {
        }

        public T DeserializeObject<T>(Stream stream)
        {
            throw new NotSupportedException();
        }

        public T DeserializeObject<T>(string inputText)
        {
            return SupportJsonSerialization.Deserialize<T>(inputText);
        }

        public object DeserializeObject(Type type, string inputText)
        {
            return SupportJsonSerialization.Deserialize(inputText, type);
        }

        public string SerializeObject(object toSerialise)
        {
            return SupportJsonSerialization.Serialize(toSerialise, false);
        }
    }
}
