using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using CyreTro.Os.App;

namespace telreRen
{
    /// <summary>
    /// Writes a TI as JSON and reads it back as the concrete TC; datums go through the tag manager.
    /// </summary>
    /// <typeparam name="TI"></typeparam>
    /// <typeparam name="TC"></typeparam>
    public class JsonSerializer<TI, TC> : ISerializer<TI, string> where TC : TI
    {
        private readonly JsonSerializerSettings iSettings;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aTagManager"></param>
        public JsonSerializer(ITagManager aTagManager)
        {
            iSettings = new JsonSerializerSettings();
            iSettings.Converters.Add(new MediaDatumJsonConverter(aTagManager));
        }

        public TI Deserialize(string aBlob)
        {
            return JsonConvert.DeserializeObject<TC>(aBlob, iSettings);
        }

        public string Serialize(TI aObject)
        {
            return JsonConvert.SerializeObject(aObject, iSettings);
        }
    }

    /// <summary>
    /// A version as its text, e.g. "2.0".
    /// </summary>
    internal class VersionJsonConverter : VersionConverter
    {
    }
}
