/*
 * Converts media data, tags and presets to and from JSON using Newtonsoft's JObject model.
 * MediaDatumJson holds the mapping. ToJson writes each tag as its full name and each value as a
 * string array, and FromJson resolves names back through an ITagManager, dropping any name it
 * cannot resolve. Serialize and Deserialize wrap this for single data and lists, using JSON null
 * for a null datum. The three JsonConverter classes plug the same mappings into a JsonSerializer:
 * data both ways, tags as names, and presets for writing only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A datum as JSON: {"id": ..., "type": ["audio.album", ...], "metadata": {"audio.title": ["..."], ...}};
    /// tags go by full name, each value as its list of strings.
    /// </summary>
    internal static class MediaDatumJson
    {
        public static JObject ToJson(IMediaMetadata aMetadata)
        {
            var metadata = new JObject();
            foreach (var entry in aMetadata)
            {
                // Cast<object>().ToArray() gives JArray an object[], so each string becomes its
                // own element. If two keys share a full name, the later one overwrites the earlier
                // property.
                metadata[entry.Key.FullName] = new JArray(entry.Value.Values.Cast<object>().ToArray());
            }
            return metadata;
        }

        public static JObject ToJson(IMediaDatum aDatum)
        {
            // The datum is passed to the metadata overload through the cast, so its own tag
            // entries fill "metadata".
            return new JObject
            {
                ["id"] = aDatum.Id,
                ["type"] = new JArray(aDatum.Type.Select(t => (object)t.FullName).ToArray()),
                ["metadata"] = ToJson((IMediaMetadata)aDatum),
            };
        }

        public static MediaDatum FromJson(ITagManager aTagManager, JToken aToken)
        {
            // Both a missing token and a JSON null come back as null, which matches the "null"
            // that Serialize writes.
            if (aToken == null || aToken.Type == JTokenType.Null)
            {
                return null;
            }
            // A missing "type" gives an empty type list. Names the tag manager gives null for are
            // dropped, so ["audio.album", "x.unknown"] yields one type if only the first is known.
            // A "type" that is not an array fails the cast.
            var type = ((JArray)aToken["type"] ?? new JArray()).Select(t => aTagManager[(string)t]).Where(t => t != null).ToArray();
            var datum = new MediaDatum((string)aToken["id"], type);
            // A missing or non-object "metadata" is skipped, leaving a datum with only its id and
            // type.
            var metadata = aToken["metadata"] as JObject;
            if (metadata != null)
            {
                foreach (var property in metadata.Properties())
                {
                    var tag = aTagManager[property.Name];
                    if (tag != null)
                    {
                        // Unknown tag names are ignored. Each array element is cast to string.
                        datum.Add(tag, new MediaValue(property.Value.Select(v => (string)v)));
                    }
                }
            }
            return datum;
        }

        public static string Serialize(IMediaDatum aDatum)
        {
            return aDatum == null ? "null" : ToJson(aDatum).ToString(Formatting.None);
        }

        public static string Serialize(IEnumerable<IMediaDatum> aDatums)
        {
            // Null entries stay as JSON null so positions are kept, and DeserializeList gives null
            // back at those positions.
            return new JArray(aDatums.Select(d => d == null ? JValue.CreateNull() : (JToken)ToJson(d)).ToArray()).ToString(Formatting.None);
        }

        public static IMediaDatum Deserialize(ITagManager aTagManager, string aJson)
        {
            // A null or empty string gives null rather than a parse exception.
            return string.IsNullOrEmpty(aJson) ? null : FromJson(aTagManager, JToken.Parse(aJson));
        }

        public static IList<IMediaDatum> DeserializeList(ITagManager aTagManager, string aJson)
        {
            // Unlike Deserialize there is no empty-string guard, so null, empty or non-array text
            // makes the parse throw.
            return JArray.Parse(aJson).Select(t => (IMediaDatum)FromJson(aTagManager, t)).ToList();
        }
    }

    public class MediaDatumJsonConverter : JsonConverter
    {
        private readonly ITagManager iTagManager;

        /// <summary>
        /// The parameterless constructor builds its own TagManager for resolving names.
        /// </summary>
        public MediaDatumJsonConverter() : this(new TagManager())
        {
        }

        public MediaDatumJsonConverter(ITagManager aTagManager)
        {
            iTagManager = aTagManager;
        }

        public override bool CanConvert(Type aObjectType)
        {
            return typeof(IMediaDatum).IsAssignableFrom(aObjectType);
        }

        public override void WriteJson(JsonWriter aWriter, object aValue, JsonSerializer aSerializer)
        {
            MediaDatumJson.ToJson((IMediaDatum)aValue).WriteTo(aWriter);
        }

        public override object ReadJson(JsonReader aReader, Type aObjectType, object aExistingValue, JsonSerializer aSerializer)
        {
            return MediaDatumJson.FromJson(iTagManager, JToken.Load(aReader));
        }
    }

    /// <summary>
    /// A tag as its full name.
    /// </summary>
    public class TagConverter : JsonConverter
    {
        /// <summary>
        /// The TagConverter always resolves names through its own TagManager, since no constructor
        /// accepts one.
        /// </summary>
        private readonly ITagManager iTagManager = new TagManager();

        public override bool CanConvert(Type aObjectType)
        {
            return typeof(ITag).IsAssignableFrom(aObjectType);
        }

        public override void WriteJson(JsonWriter aWriter, object aValue, JsonSerializer aSerializer)
        {
            aWriter.WriteValue(((ITag)aValue).FullName);
        }

        public override object ReadJson(JsonReader aReader, Type aObjectType, object aExistingValue, JsonSerializer aSerializer)
        {
            var name = JToken.Load(aReader);
            // JSON null reads as null. Any other token is cast to string and looked up by full
            // name.
            return name.Type == JTokenType.Null ? null : iTagManager[(string)name];
        }
    }

    /// <summary>
    /// A preset as its index and metadata. A preset is a live entry of a player, so it is written only.
    /// </summary>
    public class PresetJsonConverter : JsonConverter
    {
        /// <summary>
        /// With CanRead false, Json.NET does not use this converter when reading, so ReadJson is
        /// not meant to be reached.
        /// </summary>
        public override bool CanRead { get { return false; } }

        public override bool CanConvert(Type aObjectType)
        {
            return typeof(IMediaPreset).IsAssignableFrom(aObjectType);
        }

        public override void WriteJson(JsonWriter aWriter, object aValue, JsonSerializer aSerializer)
        {
            var preset = (IMediaPreset)aValue;
            new JObject { ["index"] = preset.Index, ["metadata"] = MediaDatumJson.ToJson(preset) }.WriteTo(aWriter);
        }

        public override object ReadJson(JsonReader aReader, Type aObjectType, object aExistingValue, JsonSerializer aSerializer)
        {
            throw new NotSupportedException();
        }
    }
}
