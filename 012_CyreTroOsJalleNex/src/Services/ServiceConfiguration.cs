using System.Net.Http;

namespace CyreTro.Os.JalleNex.Services
{
    // Service configurations are config data transfer objects passed to HTTP API services, as injected dependencies.
    // Main requirement is an HTTP client, and any other config data injected is merely a convenience to avoid
    // having to configure the shared HTTP client objects to send and receive things like authentication tokens
    //
    public class ServiceConfiguration
    {
        /// <summary>
        /// Holds the client and token that a service uses. The token is not checked here, so a null
        /// or empty value only fails later, when ServiceBase configures the client.
        /// </summary>
        public ServiceConfiguration(HttpClient httpClient, string bearerToken)
        {
            BearerToken = bearerToken;
            HttpClient = httpClient;
        }

        /// <summary>
        /// BaseUrl stays null unless this overload is used; the socket listener builds its
        /// configuration without one.
        /// </summary>
        public ServiceConfiguration(HttpClient httpClient, string bearerToken, string baseUrl)
            : this(httpClient, bearerToken)
        {
            BaseUrl = baseUrl;
        }

        public string BaseUrl
        {
            get;
            private set;
        }

        public string BearerToken
        {
            get;
            private set;
        }

        public HttpClient HttpClient
        {
            get;
            private set;
        }
    }
}
