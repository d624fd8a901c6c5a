/*
 * Carries one login outcome: an authentication flag, the credential data, and the login response.
 */
namespace CyreTro.MediaEndpoint.Support
{
    public class CredentialsLoginResult : IStreamingServiceCredentials
    {
        public bool IsAuthenticated { get; set; }
        public string Data { get; set; }
        public string LoginResult { get; set; }
    }
}
