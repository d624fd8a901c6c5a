using System;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

using ohLog;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// Signs in through the authenticator, then hands over an endpoint whose session uses the app's
    /// token from the options and the user token from the sign-in, over the given REST client.
    /// </summary>
    public class QobuzMediaEndpointFactory
    {
        readonly IStreamingServiceAuthenticator<QobuzCredentials> iAuthenticator;
        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly Func<string[], ILocalisation> iLocalisation;
        readonly ILog iLog;
        readonly RestApi iRestApi;
        readonly QobuzSessionOptions iSessionOptions;

        public QobuzMediaEndpointFactory(IStreamingServiceAuthenticator<QobuzCredentials> aAuthenticator, ITagManager aTagManager, IWatchableThread aWatchableThread,
                                         Func<string[], ILocalisation> aLocalisation, ILog aLog, RestApi aRestApi, QobuzSessionOptions aSessionOptions)
        {
            iAuthenticator = aAuthenticator;
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;
            iLocalisation = aLocalisation;
            iLog = aLog;
            iRestApi = aRestApi;
            iSessionOptions = aSessionOptions;
        }

        public void Create(CancellationToken aCancellationToken, Action<IProxyMediaEndpoint> aSuccessCallback, Action<Exception> aFailureCallback)
        {
            iAuthenticator.Login(aCancellationToken).ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully || aCancellationToken.IsCancellationRequested)
                {
                    // The REST client was made for this endpoint, so it goes with the failed attempt.
                    iRestApi.Dispose();
                    if (t.IsFaulted)
                    {
                        iLog.With(nameof(QobuzMediaEndpointFactory), nameof(Create)).Write("Failed to sign in to Qobuz", t.Exception.GetBaseException());
                        aFailureCallback(t.Exception.GetBaseException());
                    }
                    return;
                }

                var client = new QobuzClient(new QobuzSession(iRestApi, iSessionOptions.ApplicationToken, t.Result, iAuthenticator));
                aSuccessCallback(new QobuzMediaEndpoint(iTagManager, iWatchableThread, client, iLocalisation));
            }, TaskScheduler.Default);
        }
    }
}
