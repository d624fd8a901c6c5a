/*
 * Callback-style endpoint factory for OAuth credentials: it reports the created endpoint or an
 * exception through its two callbacks, and takes a cancellation token.
 */
using System;
using System.Threading;
using CyreTro.Os.App;
using StreamingService.OAuth;

namespace StreamingService
{
    public delegate void OAuthBackedEndpointFactory(IOAuthCredentials credentials, IOAuthCredentialsSubscription subscription, CancellationToken cancellationToken, Action<IProxyMediaEndpoint> successCallback, Action<Exception> failureCallback);
}
