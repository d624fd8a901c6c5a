using Newtonsoft.Json;

namespace CyreTro.Os.JalleNex.Socket
{
    public class SocketMessageFactory : ISocketMessageFactory
    { // Generates a socket message object from a JSON string.
        /// <summary>
        /// Any JSON parse failure from Json.NET propagates to the caller.
        /// </summary>
        public ISocketMessage Create(string message)
        {
            return JsonConvert.DeserializeObject<SocketMessage>(message);
        }
    }
}
