/*
 * Shared helpers: splitting the query and path of a resource identifier, a SHA-256 digest of text,
 * "special" scheme uris, settings and localised text contracts, and a small JSON value tree.
 * JsonParser reads text through Newtonsoft into a JToken that FromToken turns into JsonObject,
 * JsonArray, JsonString and JsonLiteral nodes. Serialise builds a fresh JToken from those nodes on
 * each call and writes it compactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Parts of a resource identifier.
    /// </summary>
    public static class Lri
    {
        /// <summary>
        /// "a=1&amp;b=x%20y" gives {a: "1", b: "x y"}; a later repeat of a key wins.
        /// </summary>
        public static IDictionary<string, string> ParseQuery(string aQuery)
        {
            var query = new Dictionary<string, string>();
            // Empty pairs are skipped and a key without '=' gets an empty value, so "a=1&&b" gives
            // {a: "1", b: ""}.
            foreach (var pair in (aQuery ?? string.Empty).Split('&').Where(p => p.Length > 0))
            {
                // Only the first '=' splits: "a=b=c" gives {a: "b=c"}; UrlDecode also reads '+' as
                // a space.
                var equals = pair.IndexOf('=');
                var key = equals < 0 ? pair : pair.Substring(0, equals);
                var value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                query[WebUtility.UrlDecode(key)] = WebUtility.UrlDecode(value);
            }
            return query;
        }

        /// <summary>
        /// "/a/b%20c/" gives "a", "b c".
        /// </summary>
        public static IEnumerable<string> ParsePath(string aPath)
        {
            // Splitting before unescaping keeps "%2F" inside its segment, so "/a%2Fb/c" gives
            // "a/b", "c"; empty segments from repeated or edge slashes are dropped.
            return (aPath ?? string.Empty).Split('/').Where(s => s.Length > 0).Select(Uri.UnescapeDataString).ToList();
        }
    }

    /// <summary>
    /// A stable digest of a text; ToString gives it as lower-case hex.
    /// </summary>
    public class Hash
    {
        private readonly byte[] iDigest;

        private Hash(byte[] aDigest)
        {
            iDigest = aDigest;
        }

        public static Hash Create(string aValue)
        {
            // Null hashes as the empty string; the text is taken as UTF-8, and ToString gives 64
            // hex digits.
            return new Hash(SHA256.HashData(Encoding.UTF8.GetBytes(aValue ?? string.Empty)));
        }

        public override string ToString()
        {
            return Convert.ToHexString(iDigest).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Uris of the "special" scheme name images the platform draws itself (logos, the folder icon).
    /// </summary>
    public static class SpecialUri
    {
        public const string kScheme = "special";

        public static string MakeSpecialUri(string aPath)
        {
            return kScheme + "://" + aPath;
        }

        public static string SpecialFolderUri { get { return MakeSpecialUri("folder"); } }
    }

    public interface ILocalisedTextProvider
    {
        string Language { get; }
        string Text(string aKey, string aFallback);
    }

    public interface ISettings
    {
        string this[string aKey] { get; }
    }

    public interface IWriteableSettings : ISettings
    {
        void Set(string aKey, string aValue);
    }

    /// <summary>
    /// A JSON value; Serialise gives its text.
    /// </summary>
    public abstract class JsonValue
    {
        internal abstract JToken ToToken();

        public string Serialise()
        {
            return ToToken().ToString(Newtonsoft.Json.Formatting.None);
        }

        public override string ToString()
        {
            return Serialise();
        }

        /// <summary>
        /// Objects keep their property order; strings become JsonString and every other token, such
        /// as numbers, booleans and null, becomes a JsonLiteral holding its compact JSON text,
        /// which ToToken parses back.
        /// </summary>
        internal static JsonValue FromToken(JToken aToken)
        {
            switch (aToken.Type)
            {
                case JTokenType.Object:
                    var value = new JsonObject();
                    foreach (var property in ((JObject)aToken).Properties())
                    {
                        value.Add(property.Name, FromToken(property.Value));
                    }
                    return value;
                case JTokenType.Array:
                    return new JsonArray(aToken.Select(FromToken));
                case JTokenType.String:
                    return new JsonString((string)aToken);
                default:
                    return new JsonLiteral(aToken.ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }

    public class JsonString : JsonValue
    {
        public JsonString(string aValue)
        {
            Value = aValue;
        }

        public string Value { get; }

        internal override JToken ToToken()
        {
            return new JValue(Value);
        }
    }

    /// <summary>
    /// A number, true, false or null, kept as its JSON text.
    /// </summary>
    public class JsonLiteral : JsonValue
    {
        public JsonLiteral(string aText)
        {
            Text = aText;
        }

        public string Text { get; }

        internal override JToken ToToken()
        {
            return JToken.Parse(Text);
        }
    }

    public class JsonArray : JsonValue
    {
        private readonly List<JsonValue> iItems;

        public JsonArray(IEnumerable<JsonValue> aItems)
        {
            iItems = aItems.ToList();
        }

        public IEnumerable<JsonValue> Items { get { return iItems; } }

        internal override JToken ToToken()
        {
            return new JArray(iItems.Select(i => i.ToToken()).ToArray());
        }
    }

    public class JsonObject : JsonValue
    {
        private readonly List<KeyValuePair<string, JsonValue>> iMembers = new List<KeyValuePair<string, JsonValue>>();

        public void Add(string aKey, string aValue)
        {
            Add(aKey, new JsonString(aValue));
        }

        public void Add(string aKey, JsonValue aValue)
        {
            iMembers.Add(new KeyValuePair<string, JsonValue>(aKey, aValue));
        }

        /// <summary>
        /// The member's value, or null.
        /// </summary>
        public JsonValue this[string aKey]
        {
            // An absent key gives the default pair, whose Value is null; Add does not check for
            // repeats, and the first member with the key is the one found.
            get { return iMembers.FirstOrDefault(m => m.Key == aKey).Value; }
        }

        public IEnumerable<string> Keys { get { return iMembers.Select(m => m.Key); } }

        internal override JToken ToToken()
        {
            var value = new JObject();
            foreach (var member in iMembers)
            {
                // Assigning by key means that of repeated keys only the last reaches the JSON
                // text.
                value[member.Key] = member.Value.ToToken();
            }
            return value;
        }
    }

    public static class JsonParser
    {
        /// <summary>
        /// Parses as JToken.Parse does, but text that looks like a date stays a string.
        /// </summary>
        public static JsonValue Parse(string aJson)
        {
            // With DateParseHandling.None, date-like strings stay JsonString instead of becoming
            // Date tokens that FromToken would keep as literals.
            using (var reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(aJson)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
            {
                // ReadFrom reads exactly one value from the start of the text.
                var token = JToken.ReadFrom(reader);
                while (reader.Read())
                {
                    // Only comments may follow the value; other text makes the reader throw.
                }
                return JsonValue.FromToken(token);
            }
        }
    }
}
