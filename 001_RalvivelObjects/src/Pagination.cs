/*
 * Reads the paging block of a collection into one object that serves as both the pagination and
 * its details, keeping the base url with its slot and the page numbers on offer.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    /// <summary>
    /// "pagination": { "details": { "url": ".../:value:", "pages": [1, 2, 3] } }.
    /// </summary>
    internal class Pagination : IPagination, IPaginationDetails {
        private static class Fields {
            public const string Details = "details";
            public const string BaseUrl = "url";
            public const string AvailablePages = "pages";
        }

        private Pagination(string baseUrl, IReadOnlyList<uint> availablePages) {
            this.BaseUrl = baseUrl;
            this.AvailablePages = availablePages;
        }

        /// <summary>
        /// Returns itself, so callers reach BaseUrl and AvailablePages through Details without a
        /// second object.
        /// </summary>
        public IPaginationDetails Details => this;

        public string BaseUrl { get; }

        public IReadOnlyList<uint> AvailablePages { get; }

        /// <summary>
        /// Null when there is no pagination or it has no details.
        /// </summary>
        public static IPagination FromJson(JToken json) {
            var details = json?[Fields.Details];
            if (details is null || details.Type != JTokenType.Object) return null;

            // A missing pages member falls back to an empty array, so AvailablePages is never
            // null; for example, "pages": [1, 2] gives 1 and 2.
            return new Pagination(
                baseUrl: details.Value<string>(Fields.BaseUrl),
                availablePages: details.ParseArrayOf<uint>(Fields.AvailablePages, j => j.Value<uint>())
                                    ?? new uint[0]);
        }
    }
}
