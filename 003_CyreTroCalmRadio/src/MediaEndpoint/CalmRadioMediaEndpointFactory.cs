/*
 * Turns one sign-in into one Calm Radio endpoint. It asks the authenticator to log in; when that
 * succeeds and the token is not cancelled, it wraps the credentials and both REST clients in a
 * CalmRadioClient and passes a new endpoint to the success callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

using ohLog;

namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// Signs in through the authenticator, then hands over an endpoint over the API and favourites
    /// REST clients, with artwork from the given server.
    /// </summary>
    public class CalmRadioMediaEndpointFactory
    {
        readonly IStreamingServiceAuthenticator<CalmRadioCredentials> iAuthenticator;
        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly ILog iLog;
        readonly RestApi iRestApi;
        readonly RestApi iRestApiFavourites;
        readonly string iArtworkServer;

        public CalmRadioMediaEndpointFactory(IStreamingServiceAuthenticator<CalmRadioCredentials> aAuthenticator, ITagManager aTagManager, IWatchableThread aWatchableThread,
                                             Func<string[], ILocalisation> aLocalisation, ILog aLog, RestApi aRestApi, RestApi aRestApiFavourites, string aArtworkServer)
        {
            iAuthenticator = aAuthenticator;
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;
            iLog = aLog;
            iRestApi = aRestApi;
            iRestApiFavourites = aRestApiFavourites;
            iArtworkServer = aArtworkServer;
        }

        public void Create(CancellationToken aCancellationToken, Action<IProxyMediaEndpoint> aSuccessCallback, Action<Exception> aFailureCallback)
        {
            // The continuation has no token and no options, so it runs however the log-in ends and
            // decides the outcome itself.
            iAuthenticator.Login(aCancellationToken).ContinueWith(t =>
            {
                // A log-in that succeeded after the caller cancelled is treated as failed as well.
                if (!t.IsCompletedSuccessfully || aCancellationToken.IsCancellationRequested)
                {
                    // The REST clients were made for this endpoint, so they go with the failed attempt.
                    iRestApi.Dispose();
                    iRestApiFavourites.Dispose();
                    // Only a fault reaches the failure callback, with the innermost exception; on
                    // cancellation neither callback runs.
                    if (t.IsFaulted)
                    {
                        iLog.With(nameof(CalmRadioMediaEndpointFactory), nameof(Create)).Write("Failed to sign in to Calm Radio", t.Exception.GetBaseException());
                        aFailureCallback(t.Exception.GetBaseException());
                    }
                    return;
                }

                // The success callback runs on the thread pool, where this continuation runs, not
                // on the watchable thread.
                var client = new CalmRadioClient(t.Result, iRestApi, iRestApiFavourites, iArtworkServer);
                aSuccessCallback(new CalmRadioMediaEndpoint(iTagManager, iWatchableThread, client));
            }, TaskScheduler.Default);
        }
    }
}
