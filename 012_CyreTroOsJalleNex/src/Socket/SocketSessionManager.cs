using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Timers;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading;
using ohLog;
using CyreTro.Os.App;
using CyreTro.Os.JalleNex.Authentication;

namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// Creates and renews the server session from the bearer token, and publishes the websocket
    /// endpoint: empty while there is no session, otherwise the connect URI.
    /// </summary>
    class SocketSessionManager : ISocketSessionManager, IDisposable
    {
        private readonly object iLockObject = new object();
        private readonly ISocketSessionsEndpoint iSocketSessionsEndpoint = null;
        private readonly string iSessionEndpointUriBase = null;
        private readonly string iWssEndpointUriBase = null;
        private readonly ILog iLog = null;
        private readonly IDisposable iBearerTokenWatcher = null;
        private readonly IJalleNexAuthentication iJalleNexAuthentication = null;
        /// <summary>
        /// Serialises suspend and resume work. iLockObject only protects shared fields.
        /// </summary>
        private readonly object iSuspendResumeLock = new object();

        private readonly int iInitialRetryDelayMs;

        private readonly BehaviorSubject<string> iSessionEndpointSubject = null;

        private string iBearerToken = null;


        private string iRenewUri = null;        // Must be read from same local lock as state.

        internal enum EConnectionState
        {
            Disconnected = 0, //!< Not connected
            Connecting, //!< Attempting connection
            Connected, //!< Have connection
            Suspended, //!< Suspended.
        }

        private EConnectionState iState = EConnectionState.Disconnected;        // Must be read from same local lock as renewUri.

        private CancellationTokenSource iConnectTokenSource = null;
        private bool iDisposed = false;

        public SocketSessionManager(IJalleNexAuthentication aJalleNexAuthentication, ISocketSessionsEndpoint aSocketSessionsEndpoint, string aSessionEndpointUriBase, string aWssEndpointUriBase, int aInitialRetryDelayMs, ILog aLog)
        { // Setup with given state.
            iJalleNexAuthentication = aJalleNexAuthentication;
            iSocketSessionsEndpoint = aSocketSessionsEndpoint;
            iSessionEndpointUriBase = aSessionEndpointUriBase;
            iWssEndpointUriBase = aWssEndpointUriBase;
            iInitialRetryDelayMs = aInitialRetryDelayMs;
            iLog = aLog.With(nameof(SocketSessionManager), nameof(SocketSessionManager));
            
            // Late subscribers get the current endpoint at once. An empty string means "no
            // session", and the connection manager disconnects on it.
            iSessionEndpointSubject = new BehaviorSubject<string>(String.Empty);
            iSessionEndpointSubject.OnNext(String.Empty);

            iBearerTokenWatcher = new BearerTokenWatcher(aJalleNexAuthentication, token =>
            {
                EConnectionState currentState;
                lock (iLockObject)
                {
                    iBearerToken = token;

                    // Get current state.
                    currentState = iState;
                }

                // The state is captured under the lock but acted on later, so a suspend in between
                // can still let a connect through.
                Task.Run(() =>
                {
                    EvaluateTokenState(token, currentState);
                });
            });
        }

        public IObservable<string> SessionEndpoint
        { // Observable which will be notified when we have states for socket clients.
            get { return iSessionEndpointSubject; }
        }

        private CancellationTokenSource cancelSuspendResumeAction = null;

        /// <summary>
        /// Returns at once. A newer call cancels an earlier call that has not started yet; one
        /// already running inside iSuspendResumeLock still finishes.
        /// </summary>
        public void SetSuspended(bool aSuspended)
        { // Suspend or resume the connection manager.
            var sessionTokenSource = new CancellationTokenSource();
            var cancellationToken = sessionTokenSource.Token;

            // use local lock to ensure operation order.
            lock(iLockObject)
            {
                // Handle cancellation for overlapping suspend/resume calls.
                cancelSuspendResumeAction?.Cancel();
                cancelSuspendResumeAction?.Dispose();

                cancelSuspendResumeAction = sessionTokenSource;
            }

            // Only perform suspend/resume in task to avoid consuming calling thread, i.e. GUI thread.
            Task.Run(() =>
            {
                // Operate suspend or resume sequences on the current state of the sockets code.
                // lock to catch overlap between suspend/resume lock and other actions being carried out.
                lock (iSuspendResumeLock)
                {
                    // If cancellation fires before the task starts, Task.Run does not run it at
                    // all. The check here handles cancellation while waiting for the lock.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (aSuspended)
                    {
                        Disconnect(EConnectionState.Suspended);
                    }
                    else
                    {
                        bool currentTokenIsValid;

                        // Connected or failed, try to connect now.  Check token validity within main lock.
                        lock (iLockObject) 
                        {
                            currentTokenIsValid = !(String.IsNullOrEmpty(iBearerToken));
                        }

                        // Start a new connection process.
                        if (currentTokenIsValid)
                        {
                            Connect();
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Called by the connection manager after its connect retries run out. Starts a whole new
        /// session, which publishes a fresh endpoint.
        /// </summary>
        public void NotifyFailed()
        { // Socket has failed, perhaps due to connection timeout or other not related to session state
            // e.g.: Sockets layer has lost connectivity. Settings flags to trigger an attempt to reconnect
            // when we regain connectivity.

            lock (iLockObject)
            {
                if (iState == EConnectionState.Suspended)
                { // Do not take any notice if we are suspended.
                    return;
                }
            }

            Connect();
        }

        private void EvaluateTokenState(string aToken, EConnectionState aCurrentState)
        { // The bearer token has changed from the token watcher.  A new token has been set, or the current connection expired;
            lock(iLockObject)
            { // Do not take actions when we are suspended, disposed etc.
                if (iDisposed || aCurrentState == EConnectionState.Suspended)
                {
                    return;
                }
            }

            if (!String.IsNullOrEmpty(aToken))
            { // We can now connect, start sequence.
                // When already connected, a changed token is applied by renewing the session
                // rather than creating a new one.
                if (aCurrentState != EConnectionState.Connected)
                {
                    Connect();
                }
                else
                {
                    // If we are already connected with a token, renew with new one.
                    Renew();
                }
            }
            else
            {
                // Clear the endpoint, wait for the token.
                Disconnect(EConnectionState.Disconnected);
            }
        }

        private async void Connect()
        { // Start connect sequence.  Creates a new session and then renews on an event loop until failure or cancellation.
            lock(iLockObject)
            {
                // Mark the current state as connecting, so socket layer doesn't try to do standard connect
                // on close messages.
                iState = EConnectionState.Connecting;

                // Reset renew uri so that old token is not polluted.
                iRenewUri = String.Empty;
            }

            // Publishing empty first makes the connection manager drop the old socket before the
            // new session endpoint arrives.
            iSessionEndpointSubject.OnNext(String.Empty);
            var token = CreateConnectToken().Token;

            // The connect endpoint is generated from the aggregator, and support for varying versions
            // are not required.  Note this localization of details to this class, there are strict rules
            // about Os class dependencies on external service endpoints.
            string sessionEndpoint = iSessionEndpointUriBase + "/ws/sessions";

            // Try to create a session.
            var response = await RetryCreateSession(new Uri(sessionEndpoint), token);

            // If we successfully create a session, aggregate response, notify subscribers.
            // Whilst we may have created a session successfully, we could have been cancelled 
            // by a token refresh, or other error.
            if (response != null && !token.IsCancellationRequested)
            {
                // Single throws unless exactly one link has each relation; inside this async void
                // the exception is unobserved and the state stays Connecting.
                string connectEndpoint = iWssEndpointUriBase + response.Endpoints.Single(e => e.Relation == "connect").Endpoint;
                string renewEndpoint = iSessionEndpointUriBase + response.Endpoints.Single(e => e.Relation == "self").Endpoint;

                lock (iLockObject)
                {
                    // Set current state.
                    iState = EConnectionState.Connected;
                    iRenewUri = renewEndpoint;
                }

                // Notify subscribers.
                iSessionEndpointSubject.OnNext(connectEndpoint);
            }
        }

        private async void Renew()
        { // Attempt to renew an existing token.  Might fail due to expiry, in which case try a new connect (refresh token.)
            System.Uri uri;
            string token;

            lock (iLockObject)
            { // Should be connected, with a token.
                // Renew requires the Connected state, a token and a renew URI. EvaluateTokenState
                // calls it only when Connected.
                Do.Assert(iState == EConnectionState.Connected, "Renew(): not connected!");
                Do.Assert(!String.IsNullOrEmpty(iBearerToken), "Renew(): no bearer token!");
                Do.Assert(!String.IsNullOrEmpty(iRenewUri), "Renew(): no renew uri!");

                uri = new Uri(iRenewUri);       // Copy current renew uri and bearer token.
                token = iBearerToken;
            }

            // Shares the connect token source, so starting a renew cancels any connect in progress
            // and the other way round.
            var token2 = CreateConnectToken().Token;       // Will cancel any current connect/renew in progress.
            try
            {
                await iSocketSessionsEndpoint.Renew(uri, token, token2);
            }
            catch(Exception e)
            {
                if (token2.IsCancellationRequested)
                { // Cancelled by suspend, dispose or a newer connect/renew; leave the state to that caller.
                    return;
                }

                iLog.Write($"Failed to renew session: {e}");

                // A rejected token triggers a token refresh, and Connect below also runs. The new
                // token then reaches this class through the watcher.
                if (e is InvalidTokenException)
                { // We just managed to renew with an expired token.  Get a new token in parallel, which should then trigger new connect sequence.
                    iJalleNexAuthentication.TryRenewToken();
                }

                // We might have exhausted the token refresh time/number of attempts.  Restart connect sequence.
                // This is a little hacky, perhaps a better return would be from the retry in case of expired token.
                Connect();
            }
        }

        /// <summary>
        /// Also used for suspend: Suspended blocks token-driven connects until resume.
        /// </summary>
        private void Disconnect(EConnectionState aState)
        { // Disconnect from current socket client state.
            iConnectTokenSource?.Cancel();      // This should cause any active connect/renew sequence to stop.
            iConnectTokenSource?.Dispose();
            iConnectTokenSource = null;

            lock (iLockObject)
            {
                iState = aState;
                iRenewUri = String.Empty;
            }

            iSessionEndpointSubject.OnNext(String.Empty);
        }

        private CancellationTokenSource CreateConnectToken()
        {
            var cancellationTokenSource = new CancellationTokenSource();
            lock (iLockObject)
            {
                iConnectTokenSource?.Cancel();
                iConnectTokenSource?.Dispose();
                iConnectTokenSource = cancellationTokenSource;
            }
            return cancellationTokenSource;
        }

        /// <summary>
        /// This function handles retrying a connect request for a default duration.
        /// </summary>
        /// <returns></returns>
        private async Task<SocketSessionsConnectResponse> RetryCreateSession(Uri aEndpoint, CancellationToken aCancellationToken)
        { // Keep retrying create session, with exponential back-off until success or cancellation.
            SocketSessionsConnectResponse result = null;
            int retryDelay = iInitialRetryDelayMs;
            int attempts = 1;       // Track attempts for default delay.

            while (result == null && !aCancellationToken.IsCancellationRequested)
            {
                // Test for a token, may be no token if refresh fails.
                string token;
                lock (iLockObject)
                {
                    token = iBearerToken;
                }

                // Reads the token again on every attempt so that a refreshed token is picked up;
                // an empty token ends the loop with null.
                if(!String.IsNullOrEmpty(token))
                {
                    // Attempt to get a session.
                    try
                    {
                        result = await iSocketSessionsEndpoint.Connect(aEndpoint, token, aCancellationToken);
                    }
                    catch (Exception e)
                    { // Any exception to have failed to connect, out of scope to investigate exception, though some exceptions will preclude a successful connect.
                        iLog.Write($"Failed to connect session: {e}, attempt: {attempts}");

                        if (e is InvalidTokenException)
                        { // Token was refused by the server, refresh.
                            iJalleNexAuthentication.TryRenewToken();
                        }
                    }

                    if (result == null && !aCancellationToken.IsCancellationRequested)
                    {
                        // Delay before retry, doubling delay per retry.
                        retryDelay *= 2;

                        ++attempts;

                        // Wait for retry delay.
                        await Task.Delay(retryDelay);
                    }
                }
                else
                {
                    // We must have been notified of a token invalidation, give up.
                    return null;
                }
            }

            return result;
        }

        protected virtual void Dispose(bool aDisposing)
        { // Os resource cleanup.
            if(aDisposing)
            {
                lock(iLockObject)
                {
                    iDisposed = true;
                    cancelSuspendResumeAction?.Cancel();
                    cancelSuspendResumeAction?.Dispose();
                    cancelSuspendResumeAction = null;
                    // Disposing the watcher first stops new token callbacks before the endpoint
                    // subject is disposed.
                    iBearerTokenWatcher.Dispose();
                    iConnectTokenSource?.Cancel();
                    iConnectTokenSource?.Dispose();
                    iConnectTokenSource = null;
                    iSessionEndpointSubject.Dispose();
                }
            }
        }

        public void Dispose()
        { // Dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
