using System.Net.Http;
using System.Net.Http.Headers;

using CyreTro.Os.JalleNex.Authentication;

namespace CyreTro.Os.JalleNex.Services
{
    // Service base classes are used to provide base functionality to API services. One such functionality is
    // to configure an HttpClient for a default configuration
    //
    public class ServiceBase : IService
    {
        public ServiceBase(ServiceConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public ServiceConfiguration configuration
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the bearer header on the shared client from configuration and hands that client
        /// back. An empty or missing token throws InvalidTokenException before any request is made,
        /// which the listeners treat as a cue to renew the token.
        /// </summary>
        protected virtual HttpClient ConfigureHttpClient()
        {
            HttpClient httpClient = configuration.HttpClient;

            if (string.IsNullOrEmpty(configuration.BearerToken))
            {
                throw new InvalidTokenException();
            }

            // This writes the default headers of the one client held in configuration, so every
            // later request on that client carries this token until it is set again.
            httpClient.DefaultRequestHeaders.Authorization
                = new AuthenticationHeaderValue("Bearer", configuration.BearerToken);

            return httpClient;
        }
    }
}
