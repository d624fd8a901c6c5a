/*
 * Deserialization target for IRecordLabel. The snake_case keys are mapped explicitly, while Id,
 * Name and Slug rely on Json.NET's name matching.
 */
using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    internal class RecordLabel : IRecordLabel
    {
        public uint Id { get; set; }

        [JsonProperty(PropertyName = "supplier_id")]
        public uint SupplierId { get; set; }

        [JsonProperty(PropertyName = "albums_count")]
        public uint AlbumsCount { get; set; }

        public string Name { get; set; }
        public string Slug { get; set; }
    }
}
