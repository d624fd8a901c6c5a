using System;
using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/playlist/get"
    internal class PlaylistTracklistResponse
    {
        [JsonProperty(PropertyName = "id")]
        public UInt64 Id { get; set; }

        [JsonProperty(PropertyName = "tracks")]
        public DeserializableFragment<Track> Tracks { get; set; }
    }
}
