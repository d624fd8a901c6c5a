/*
 * Holds the size, limit and offset numbers that describe a collection's paging, read from a JSON
 * object by FromJson; the private constructor means FromJson is the only way to build one.
 */
using Newtonsoft.Json.Linq;

#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {
    internal class CollectionDetails : ICollectionDetails {
        private static class Fields {
            public const string Size = "size";
            public const string Limit = "limit";
            public const string Offset = "offset";
        }

        #region Constructor

        private CollectionDetails(uint size, uint limit, uint offset) {
            this.Size = size;
            this.Limit = limit;
            this.Offset = offset;
        }

        #endregion

        #region Properties

        public uint Size { get; }

        public uint Limit { get; }

        public uint Offset { get; }

        #endregion

        #region Json Parser

        public static ICollectionDetails FromJson(JToken json) {
            if (json is null) return null;

            // A missing key reads as the default 0, so an object holding only "size": 50 gives
            // limit 0 and offset 0.
            return new CollectionDetails(
                        size: json.Value<uint>(Fields.Size),
                        limit: json.Value<uint>(Fields.Limit),
                        offset: json.Value<uint>(Fields.Offset));
        }
        #endregion
    }
}
