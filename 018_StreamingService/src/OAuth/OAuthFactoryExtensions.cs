/*
 * Adds Tidal's OAuth handler to the factory under the key "tidalhifi.com". The handler is built
 * from the given HTTP client factory and log.
 */
using StreamingService.Ralvivel;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App.HttpClients;
using ohLog;

namespace StreamingService.OAuth
{
    public static class OAuthFactoryExtensions
    {
        public static void PopulateWithServices(this IOAuthFactory credentialsSubscriptionFactory, IHttpClientFactory httpClientFactory, ILog log)
        {
            var tidalAuth = StreamingServiceTidal.GetOAuthHandler(httpClientFactory, log);
            credentialsSubscriptionFactory.AddService("tidalhifi.com", tidalAuth);
        }
    }
}
