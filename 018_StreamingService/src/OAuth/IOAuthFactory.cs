/*
 * Creates OAuth credential subscriptions and logins for a service id. Services are added with a
 * login handler, and whether a service is supported can be checked by id.
 */
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    public interface IOAuthFactory
    {
        ICredentialsSubscription CreateCredentialsSubscription(string serviceId, IProxyOAuth proxyOAuth);
        IOAuthLogin CreateLogin(string serviceId);
        void AddService(string serviceId, CyreTro.MediaEndpoint.Support.IOAuthLoginHandler loginHandler);
        bool IsServiceSupported(string serviceId);
    }
}
