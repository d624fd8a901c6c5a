using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/playlist/getUserPlaylists"
    internal class UserPlaylistsResponse
    {
        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "playlists")]
        public DeserializableFragment<Playlist> Playlists { get; set; }
    }
}
