/*
 * Plain holder for a session id and a user id, both strings.
 */
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    public class Session
    {
        public string SessionId { get; set; }
        public string UserId    { get; set; }        
    }
}
