using Newtonsoft.Json;

namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// The session manager expects exactly one "connect" link and one "self" link here.
    /// </summary>
    public sealed class SocketSessionsConnectResponse
    { // JSON data object for the socket client connect response
        [JsonProperty("links")]
        public SocketSessionsEndpointLink[] Endpoints { get; set; }
    }
}
