using Newtonsoft.Json;

namespace CyreTro.Qobuz
{
    // This is the response JSON for the Qobuz API function - "/album/getFeatured"
    internal class FeaturedAlbumsResponse
    {
        [JsonProperty(PropertyName = "albums")]
        public DeserializableFragment<Album> Albums { get; set; }
    }
}
