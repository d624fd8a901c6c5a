/*
 * Callback-style endpoint factory for password credentials: it delivers the endpoint or an
 * exception through callbacks and takes a cancellation token.
 */
using System;
using System.Threading;
using CyreTro.Os.App;

namespace StreamingService
{
    public delegate void UsernamePasswordBackedEndpointFactory(IPasswordCredentials credentials, ICredentialsServiceSubscription subscription, CancellationToken cancellationToken, Action<IProxyMediaEndpoint> successCallback, Action<Exception> failureCallback);
}
