/*
 * Registry of OAuth tokens grouped by service id. Services register with a login handler and a
 * token factory. Tokens are then registered, observed by their details, removed singly or per
 * service, and listed as available details. The registry also answers whether a service is logged
 * in.
 */
using System;
using System.Collections.Generic;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    public interface IOAuthTokenRegistry
    {
        void RegisterService(string serviceId, IOAuthLoginHandler handler, IOAuthTokenFactory factory);
        IObservable<IOAuthToken> Observe(OAuthTokenDetails token);
        void Register(IOAuthToken token);
        void Remove(string serviceId, string tokenId);
        void RemoveAll(string serviceId);
        IObservable<IEnumerable<OAuthTokenDetails>> AvailableTokens(string serviceId);
        bool IsServiceLoggedIn(string serviceId);
    }
}
