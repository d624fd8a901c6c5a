using Newtonsoft.Json.Linq;

namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// Plain JSON shape for an incoming message. Payload and Meta stay null when the JSON omits
    /// them.
    /// </summary>
    public class SocketMessage : ISocketMessage
    { // Socket message itself, containing on receipt: the type of the message, the data for the message and metadata.
        public string Type { get; set; }
        public JObject Payload { get; set; }
        public JObject Meta { get; set; }
        public bool Error { get; set; }
    }
}
