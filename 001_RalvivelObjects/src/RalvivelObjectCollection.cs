/*
 * Represents a list of parsed objects with optional paging information. FromJson parses the
 * "entries" array into objects, then reads the "collection" details and "pagination" blocks.
 * CanPage reports whether all three are present. Album, Artist and Filter use it for their nested
 * content.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    internal class RalvivelObjectCollection : IRalvivelObjectCollection {
        private static class Fields {
            public const string Entries = "entries";
            public const string CollectionDetails = "collection";
            public const string Pagingation = "pagination";
        }

        #region Constructor

        internal RalvivelObjectCollection(
            IReadOnlyList<IRalvivelObject> entries,
            ICollectionDetails details,
            IPagination pagination) {

            this.Entries = entries;
            this.CollectionDetails = details;
            this.Pagination = pagination;
        }

        #endregion

        #region Properties

        public IReadOnlyList<IRalvivelObject> Entries { get; }

        public ICollectionDetails CollectionDetails { get; }

        public IPagination Pagination { get; }

        /// <summary>
        /// Details and pagination may be absent even when the entries parsed, in which case paging
        /// is not offered.
        /// </summary>
        public bool CanPage =>
            this.Entries != null
            && this.CollectionDetails != null
            && this.Pagination != null;

        #endregion

        #region Json Parser

        public static IRalvivelObjectCollection FromJson(JToken json) {
            if (json is null) return null;

            var entries = json.ParseArrayOfRalvivelObjects(Fields.Entries);
            // Entries are required: without them the whole collection is null, while missing
            // details or pagination leave just those properties null.
            if (entries is null) return null;

            var collectionDetails = Ralvivel.Objects.CollectionDetails.FromJson(json[Fields.CollectionDetails]);
            var pagination = Ralvivel.Objects.Pagination.FromJson(json[Fields.Pagingation]);

            return new RalvivelObjectCollection(entries, collectionDetails, pagination);
        }

        #endregion
    }
}
