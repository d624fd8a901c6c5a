using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// Readers for the list and map members of a catalogue item. A member that is missing or of the
    /// wrong shape reads as null, as does a list with an item its parser turns down.
    /// </summary>
    internal static class JsonExtensions {

        public static IReadOnlyList<T> ParseArrayOf<T>(this JToken json, string key, Func<JToken, T> parser) {
            if (!(json?[key] is JArray array)) return null;

            var items = new List<T>(array.Count);
            foreach (var item in array) {
                var parsed = parser(item);
                if (parsed is null) return null;
                items.Add(parsed);
            }
            return items;
        }

        public static IReadOnlyDictionary<string, T> ParseDictionaryOf<T>(this JToken json, string key, Func<JToken, T> parser) {
            if (!(json?[key] is JObject map)) return null;

            return map.Properties().ToDictionary(p => p.Name, p => parser(p.Value));
        }

        /// <summary>
        /// Items of a type with no parser (Unknown) are left out, so the list holds no nulls.
        /// </summary>
        public static IReadOnlyList<IRalvivelObject> ParseArrayOfRalvivelObjects(this JToken json, string key) {
            if (!(json?[key] is JArray array)) return null;

            return array.Select(RalvivelObject.LoadFromJson).Where(x => x != null).ToList();
        }
    }
}
