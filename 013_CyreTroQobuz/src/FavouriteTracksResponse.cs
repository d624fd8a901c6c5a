using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/favourite/getUserFavorites"
    internal class FavouriteTracksResponse
    {
        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "tracks")]
        public DeserializableFragment<Track> Tracks { get; set; }
    }
}
