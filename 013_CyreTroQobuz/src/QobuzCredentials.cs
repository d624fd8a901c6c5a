/*
 * Holds the login state and user token that QobuzSession appends to requests.
 */
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    public class QobuzCredentials : IStreamingServiceCredentials
    {
        public bool IsAuthenticated { get; set; }
        public string UserAuthToken { get; set; }
    }
}
