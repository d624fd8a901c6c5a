using Newtonsoft.Json;

namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// Href is a relative path that callers append to a configured base URI.
    /// </summary>
    public sealed class SocketSessionsEndpointLink
    { // JSON data object for a single link of the socket client connect response
        [JsonProperty("rel")]
        public string Relation { get; set; }

        [JsonProperty("href")]
        public string Endpoint { get; set; }
    }
}
