using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/purchase/getUserPurchases type=tracks"
    internal class PurchasedTracksResponse
    {
        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "tracks")]
        public DeserializableFragment<Track> Tracks { get; set; }
    }
}
