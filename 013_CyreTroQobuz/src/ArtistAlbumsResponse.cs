/*
 * Deserialization target for an artist response: the numeric "id" and the "albums" fragment of
 * Album items.
 */
using System;
using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    internal class ArtistAlbumsResponse
    {
        [JsonProperty(PropertyName = "id")]
        public UInt64 Id { get; set; }

        [JsonProperty(PropertyName = "albums")]
        public DeserializableFragment<Album> Albums { get; set; }
    }
}
