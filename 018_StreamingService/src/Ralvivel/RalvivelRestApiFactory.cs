/*
 * Builds Ralvivel REST API clients for the production or staging backend. Both public methods call
 * Create with a fixed base URL and the matching client id from Secrets, so they differ only in
 * those two values. Create wraps an HTTP client in a RestApi, then hands it to RalvivelRestApi
 * together with the client id, device description and log.
 */
using ohLog;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App.HttpClients;
using global::Ralvivel;

namespace StreamingService.Ralvivel
{
    public static class RalvivelRestApiFactory
    {
        public static RalvivelRestApi CreateProductionApi(ILog log, IHttpClientFactory httpClientFactory, RalvivelDeviceDescription deviceDescription)
        {
            return Create(log, httpClientFactory, deviceDescription, "https://YOUR_RALVIVEL_PARTNER_ID.ralvivel.io", Secrets.kRalvivelClientId);
        }

        public static RalvivelRestApi CreateStagingApi(ILog log, IHttpClientFactory httpClientFactory, RalvivelDeviceDescription deviceDescription)
        {
            return Create(log, httpClientFactory, deviceDescription, "https://meta.ralvivel.io", Secrets.kRalvivelStagingClientId);
        }

        /// <summary>
        /// One new HTTP client per API instance; "RALVIVEL" is the tag passed to RestApi.
        /// </summary>
        private static RalvivelRestApi Create(ILog log, IHttpClientFactory httpClientFactory, RalvivelDeviceDescription deviceDescription, string baseUrl, string secretToUse)
        {
            var httpClient = httpClientFactory.CreateClient();

            return new RalvivelRestApi(
                new RestApi(baseUrl, log, "RALVIVEL", httpClient),
                secretToUse,
                deviceDescription,
                log);
        }
    }
}
