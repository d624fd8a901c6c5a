using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/favourite/getUserFavorites"
    internal class FavouriteArtistsResponse
    {
        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "artists")]
        public DeserializableFragment<Artist> Artists { get; set; }
    }
}
