using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/purchase/getUserPurchases type=albums"
    internal class PurchasedAlbumsResponse
    {
        [JsonProperty(PropertyName = "user")]
        public User User { get; set; }

        [JsonProperty(PropertyName = "albums")]
        public DeserializableFragment<Album> Albums { get; set; }
    }
}
