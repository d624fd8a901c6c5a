using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/playlist/getFeatured"
    internal class FeaturedPlaylistsResponse
    {
        [JsonProperty(PropertyName = "playlists")]
        public DeserializableFragment<Playlist> Playlists { get; set; }
    }
}
