using System;
using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/album/get"
    internal class AlbumTracklistResponse
    {
        /// <summary>
        /// The album id is read from "qobuz_id", not "id".
        /// </summary>
        [JsonProperty(PropertyName = "qobuz_id")]
        public UInt64 Id { get; set; }

        [JsonProperty(PropertyName = "tracks")]
        public DeserializableFragment<Track> Tracks { get; set; }
    }
}
