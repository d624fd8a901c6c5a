/*
 * Provides the shared base for parsed service objects and the logic that turns a JSON object into
 * the right concrete type. Each object's identity comes from a JSON "id" array of service id, type
 * string and item id, which Id parses. The type string is mapped to an enum through
 * kStringToObjectTypeLookup. LoadFromJson then uses kConcreteItemParsers to hand the Id and the
 * JSON to that type's two-argument FromJson. kImplTypeToObjectTypeLookup runs the other way, from
 * implementation class to enum, and backs the As casts in the extensions.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CA1401 // P/Invokes should not be visible
#pragma warning disable CA1815 // Override equals and operator equals on value types
#pragma warning disable CA2105 // Array fields should not be read-only
#pragma warning disable CA2231 // Overload operator equals on overriding value type Equals
#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {

    #region Base Object

    internal abstract class RalvivelObject : IRalvivelObject {

        /// <summary>
        /// The Id is kept private, and only its three parts are exposed through the properties
        /// below.
        /// </summary>
        protected RalvivelObject(Id id) {
            this.IdInternal = id;
        }

        public string ItemId => this.IdInternal.ItemId;

        public string ServiceId => this.IdInternal.ServiceId;

        /// <summary>
        /// Type comes from the id array's type string, not from the runtime class, and it is what
        /// Is and As compare against.
        /// </summary>
        public ERalvivelObjectType Type => this.IdInternal.Type;

        private Id IdInternal { get; }

        #region Json Parser

        public const string kIdField = "id";

        /// <summary>
        /// Type strings are matched after lowercasing, so every key here must be lowercase; "Album"
        /// and "album" both map to Album.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, ERalvivelObjectType> kStringToObjectTypeLookup =
            new Dictionary<string, ERalvivelObjectType> {
                { "listing", ERalvivelObjectType.Listing },
                { Directory.kTypeString, ERalvivelObjectType.Directory },
                { "radio", ERalvivelObjectType.Radio },
                { Album.kTypeString, ERalvivelObjectType.Album },
                { Artist.kTypeString, ERalvivelObjectType.Artist },
                { "track", ERalvivelObjectType.Track },
                { "playlist", ERalvivelObjectType.Playlist },
                { Form.kTypeString, ERalvivelObjectType.Form },
                { Error.kTypeString, ERalvivelObjectType.Error },
                { "program", ERalvivelObjectType.Program },
                { "accesstoken", ERalvivelObjectType.AcccessToken },
                { "message", ERalvivelObjectType.Message },
                { "genre", ERalvivelObjectType.Genre },
                { "action", ERalvivelObjectType.Action },
                { Filter.kTypeString, ERalvivelObjectType.Filter },
                { "language", ERalvivelObjectType.Language },
                { "place", ERalvivelObjectType.Place },
                { "network", ERalvivelObjectType.Network },
            };

        /// <summary>
        /// As&lt;T&gt; uses this table to find the enum a class must carry before a cast is
        /// allowed; looking up a class not listed here throws KeyNotFoundException.
        /// </summary>
        internal static readonly IReadOnlyDictionary<System.Type, ERalvivelObjectType> kImplTypeToObjectTypeLookup =
            new Dictionary<System.Type, ERalvivelObjectType> {
                { typeof(Listing), ERalvivelObjectType.Listing },
                { typeof(Directory), ERalvivelObjectType.Directory },
                { typeof(Radio), ERalvivelObjectType.Radio },
                { typeof(Album), ERalvivelObjectType.Album },
                { typeof(Artist), ERalvivelObjectType.Artist },
                { typeof(Track), ERalvivelObjectType.Track },
                { typeof(Playlist), ERalvivelObjectType.Playlist },
                { typeof(Form), ERalvivelObjectType.Form },
                { typeof(Error), ERalvivelObjectType.Error },
                { typeof(Program), ERalvivelObjectType.Program },
                { typeof(AccessToken), ERalvivelObjectType.AcccessToken },
                { typeof(Message), ERalvivelObjectType.Message },
                { typeof(Genre), ERalvivelObjectType.Genre },
                { typeof(Action), ERalvivelObjectType.Action },
                { typeof(Filter), ERalvivelObjectType.Filter },
                { typeof(Language), ERalvivelObjectType.Language },
                { typeof(Place), ERalvivelObjectType.Place },
                { typeof(Network), ERalvivelObjectType.Network },
            };

        /// <summary>
        /// Immutable once built; every object's ItemId, ServiceId and Type getters read from it.
        /// </summary>
        internal class Id {

            public Id(IReadOnlyList<string> idArray) {
                // Fewer than three elements gives the Unknown fallback with a null ItemId. For
                // example, ["svc", "album", "42"] gives ServiceId "svc", Type Album and ItemId
                // "42"; any elements after the third are ignored.
                if (idArray == null || idArray.Count <= 2) {
                    this.ServiceId = "Unknown";
                    this.Type = ERalvivelObjectType.Unknown;
                    this.ItemId = null;
                } else {
                    this.ServiceId = idArray[0];
                    this.Type = GetObjectTypeFrom(idArray[1]);
                    this.ItemId = idArray[2];
                }
            }

            public Id(string serviceId, ERalvivelObjectType type, string itemId) {
                this.ServiceId = serviceId;
                this.Type = type;
                this.ItemId = itemId;
            }

            public string ServiceId { get; }

            public ERalvivelObjectType Type { get; }

            public string ItemId { get; }

            /// <summary>
            /// Never returns null: missing or malformed ids give the Unknown fallback instead.
            /// </summary>
            public static Id FromJson(JToken json) =>
                new Id(ParseRalvivelIdArray(json));
        }

        private static IReadOnlyList<string> ParseRalvivelIdArray(JToken json) {
            // A null object, a missing "id" key or an "id" that is not an array all give an empty
            // list, which Id turns into the Unknown fallback.
            if (json is null)
                return System.Array.Empty<string>();

            JToken idToken = json[kIdField];
            if (idToken is null || idToken.Type != JTokenType.Array)
                return System.Array.Empty<string>();

            // Each array element is converted to a string.
            return (idToken as JArray).Values<string>().ToArray();
        }

        private static ERalvivelObjectType GetObjectTypeFrom(string typeStr) {
            // Empty and unrecognised strings both fall back to Unknown.
            if (string.IsNullOrEmpty(typeStr))
                return ERalvivelObjectType.Unknown;
            else if (kStringToObjectTypeLookup.TryGetValue(typeStr.ToLower(), out ERalvivelObjectType typeEnum))
                return typeEnum;

            return ERalvivelObjectType.Unknown;
        }

        /// <summary>
        /// Maps each parsed type to its two-argument FromJson; the Unknown entry returns null, so
        /// an object with a missing or unrecognised type string loads as null rather than throwing.
        /// </summary>
        internal static readonly IReadOnlyDictionary<ERalvivelObjectType, System.Func<Id, JToken, IRalvivelObject>> kConcreteItemParsers =
            new Dictionary<ERalvivelObjectType, System.Func<Id, JToken, IRalvivelObject>> {
                { ERalvivelObjectType.AcccessToken, AccessToken.FromJson },
                { ERalvivelObjectType.Album, Album.FromJson },
                { ERalvivelObjectType.Artist, Artist.FromJson },
                { ERalvivelObjectType.Directory, Directory.FromJson },
                { ERalvivelObjectType.Error, Error.FromJson },
                { ERalvivelObjectType.Form, Form.FromJson },
                { ERalvivelObjectType.Genre, Genre.FromJson },
                { ERalvivelObjectType.Listing, Listing.FromJson },
                { ERalvivelObjectType.Message, Message.FromJson },
                { ERalvivelObjectType.Playlist, Playlist.FromJson },
                { ERalvivelObjectType.Program, Program.FromJson },
                { ERalvivelObjectType.Radio, Radio.FromJson },
                { ERalvivelObjectType.Track, Track.FromJson },
                { ERalvivelObjectType.Filter, Filter.FromJson },
                { ERalvivelObjectType.Language, Language.FromJson },
                { ERalvivelObjectType.Place, Place.FromJson },
                { ERalvivelObjectType.Network, Network.FromJson },
                { ERalvivelObjectType.Unknown, (_, __) => null },
            };

        public static IRalvivelObject LoadFromJson(JToken json) {
            var objId = Id.FromJson(json);
            // The Id is parsed once here and passed to the concrete parser, so the per-type
            // parsers do not read the id array again.
            return kConcreteItemParsers[objId.Type].Invoke(objId, json);
        }

        #endregion
    }

    #endregion
}
