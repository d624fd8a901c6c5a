/*
 * Serializes and deserializes objects to and from JSON with Newtonsoft.Json, always passing the
 * same shared set of tag, media datum and preset converters. The boolean overload only maps indent
 * to Formatting.Indented or Formatting.None and defers to the Formatting overload. Both
 * Deserialize forms apply the same converters, so output from Serialize reads back through them.
 */
using Newtonsoft.Json;

using CyreTro.Os.App;

namespace Kazoo.Core.Helpers
{
    internal static class SupportJsonSerialization
    {
        private static readonly JsonConverter kTagConverter = new TagConverter();
        /// <summary>
        /// The media datum converter gets its own TagManager, created here once. That instance is
        /// shared by every call through this class.
        /// </summary>
        private static readonly JsonConverter kMediaDatumConverter = new MediaDatumJsonConverter(new TagManager());
        private static readonly JsonConverter kPresetConverter = new PresetJsonConverter();

        public static readonly JsonConverter[] kConverters = { kTagConverter, kMediaDatumConverter, kPresetConverter };

        public static string Serialize(object obj, bool indent = false)
        {
            return Serialize(obj, indent ? Formatting.Indented : Formatting.None);
        }

        public static string Serialize(object obj, Formatting formatting)
        {
            return JsonConvert.SerializeObject(obj, formatting, kConverters);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, kConverters);
        }

        public static object Deserialize(string json, System.Type type)
        {
            return JsonConvert.DeserializeObject(json, type, kConverters);
        }
    }
}
