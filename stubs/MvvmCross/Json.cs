// Stand-in for MvvmCross.Platform.Platform.IMvxJsonConverter: the JSON service the app registers
// (its KazooMvxJsonConverter) and resolves to (de)serialise navigation parameters.
using System;
using System.IO;

namespace MvvmCross.Platform.Platform
{
    public interface IMvxJsonConverter
    {
        T DeserializeObject<T>(string inputText);
        T DeserializeObject<T>(Stream stream);
        object DeserializeObject(Type type, string inputText);
        string SerializeObject(object toSerialise);
    }
}
