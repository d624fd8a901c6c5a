using CyreTro.Os.App;
using CyreTro.Os.App.WebSockets;
using CyreTro.Os.JalleNex.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ohLog;

namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// Owns the websocket. It connects whenever the session manager publishes a non-empty endpoint
    /// and disconnects when the endpoint becomes empty. Unexpected closes cause a reconnect.
    /// </summary>
    class SocketConnectionManager : IDisposable
    {
        internal enum EConnectionState
        {
            Disconnected = 0, //!< Not connected.
            Connecting, //!< Attempting connection.
            Connected, //!< Have connection.
            Failed, //!< Have failed somehow (banjo).
        }
        
        /// <summary>
        /// Connect retries wait this fixed delay between attempts until the timeout has elapsed
        /// since the first attempt.
        /// </summary>
        private readonly int iRetryDelayMs = 0;
        private readonly int iRetryTimeoutMs = 0;

        private readonly ISocketSessionManager iSessionManager = null;
        private readonly IDisposable iEndpointSubscription = null;
        private readonly IClientWebSocketFactory iSocketFactory = null;
        private readonly object iLockObject = null;
        private readonly ILog iLog = null;
        /// <summary>
        /// Sends made while not connected are held here as unstarted tasks and started once a
        /// connection succeeds.
        /// </summary>
        private readonly List<Task> iPendingMessages = null;
        private readonly Action<WebSocketMessage> iMessageHandler = null;
        private EConnectionState iState = EConnectionState.Disconnected;
        private WebSocketClientConnection iSocketClient = null;
        private string iSessionEndpoint = null;
        private CancellationTokenSource iConnectTokenSource = null;
        private bool iDisposed = false;

        public SocketConnectionManager(ISocketSessionManager aSessionManager, IClientWebSocketFactory aSocketFactory, ILog aLog, int aRetryDelayMs, int aRetryTimeoutMs, Action<WebSocketMessage> aMessageHandler)
        { // Create connection manager, subscribing to given session manager for endpoint, and creating websockets with given factory.
            iSessionManager = aSessionManager;
            iSocketFactory = aSocketFactory;
            iRetryDelayMs = aRetryDelayMs;
            iRetryTimeoutMs = aRetryTimeoutMs;
            iMessageHandler = aMessageHandler;

            iLockObject = new object();
            iPendingMessages = new List<Task>();

            iLog = aLog.With(nameof(SocketConnectionManager), nameof(SocketConnectionManager));
            iState = EConnectionState.Disconnected;

            // The work runs on the thread pool so the subject's OnNext, which can come from a
            // session manager lock path, does not block on the connect sequence.
            iEndpointSubscription = aSessionManager.SessionEndpoint.Subscribe(endpoint =>
            {
                lock (iLockObject)
                {
                    iSessionEndpoint = endpoint;
                }

                Task.Run(() =>
                {
                    EvaluateEndpointState(endpoint);
                });
            });
        }

        public Task Send(WebSocketMessage aMessage, CancellationToken aToken)
        { // Send a message, if we are not connected queue a task for when we are.
            lock (iLockObject)
            {
                if (iState == EConnectionState.Connected)
                {
                    return iSocketClient.Send(aMessage, aToken);
                }

                
                // The returned task is cold until a connection is made. If no connection ever
                // succeeds, it never completes.
                var pendingTask = new Task<Task>(() =>
                {
                    // Reads iSocketClient when the task runs, not now, so the message goes out on
                    // whichever client is current at that moment.
                    WebSocketClientConnection client;

                    lock (iLockObject)
                    {
                        client = iSocketClient;
                    }

                    if (client == null)
                    {
                        throw new InvalidOperationException("Socket connection is not available.");
                    }

                    return client.Send(aMessage, aToken);
                });

                iPendingMessages.Add(pendingTask);

                return pendingTask.Unwrap();
            }
        }

        private void EvaluateEndpointState(string aEndpoint)
        { // Connect if we got a endpoint, or cancel and disconnect from the current endpoint.
            if (!String.IsNullOrEmpty(aEndpoint))
            { // Start connect sequence.
                Connect();
            }
            else
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Reconnects only when the state was Connected. A close during Connecting or after
        /// Disconnect is ignored, which avoids duplicate reconnect loops.
        /// </summary>
        private void OnDisconnected()
        { // Socket has become disconnected.
            var doReconnect = false;

            lock(iLockObject)
            {
                if (iState == EConnectionState.Connected)
                { // This was an unexpected disconnect.  Flag this and connected.
                    doReconnect = true;
                    iState = EConnectionState.Connecting;        // Note that we are about to attempt connection.
                }
            }

            if (doReconnect)
            {
                Connect();
            }
        }

        /// <summary>
        /// Async void: exceptions here are not observed by any caller. Each call cancels any
        /// earlier attempt through CreateConnectToken.
        /// </summary>
        private async void Connect()
        { // Create a new client socket and attempt to connect.
            WebSocketClientConnection oldClient;
            string sessionEndpoint;

            lock (iLockObject)
            { // Flag our current connection state.
                if(iDisposed)
                {
                    return;
                }

                iState = EConnectionState.Connecting;

                // Clean up existing socket.
                oldClient = iSocketClient;
                iSocketClient = null;
                sessionEndpoint = iSessionEndpoint;
            }

            // The old socket is disposed outside the lock so that its close callbacks, which take
            // the same lock, cannot deadlock.
            oldClient?.Dispose();

            if (!String.IsNullOrEmpty(sessionEndpoint))
            {
                CancellationToken token = CreateConnectToken().Token;

                bool success = false;

                var client = new WebSocketClientConnection(iSocketFactory, false, iLog);
                try
                {
                    // Attempt to connect (with retries in case the sockets layer is acting up.)
                    bool connectSuccess = await RetryConnectClient(client, new Uri(sessionEndpoint), token);
                    
                    // Should now be connected...
                    success = connectSuccess;
                }
                finally
                {
                    if (success)
                    {
                        lock (iLockObject)
                        {
                            iSocketClient = client;

                            client.Listen(m =>
                            { // Notify caller of message.
                                if (m.MessageType == EWebSocketMessageType.Close)
                                { // Caller should be interested to know if the socket has closed.
                                    // A cancelled token means this close was requested by a newer
                                    // connect or a disconnect, so no reconnect is attempted.
                                    if (!token.IsCancellationRequested)
                                    { // The Socket has closed because of something outside caller's control, reconnect.
                                        iLog.Write("Socket received unexpected close message.  Reconnecting.");

                                        OnDisconnected();
                                    }
                                }
                                else
                                {
                                    iMessageHandler(m);
                                }
                            },
                            e =>
                            { // A wild exception has been thrown in the listen thread, 
                                if (!token.IsCancellationRequested)
                                {
                                    iLog.Write($"Socket listen threw unexpected error.  Attempt reconnect. Error: {e}");

                                    OnDisconnected();
                                }
                            });

                            // Queued sends are started before the state becomes Connected, all
                            // under the lock, so a concurrent Send cannot overtake them.
                            if (iPendingMessages.Any())
                            { // Start all of the messages queued whilst waiting for a connection.
                                foreach (var pendingMessage in iPendingMessages)
                                {
                                    pendingMessage.Start();
                                }

                                iPendingMessages.Clear();
                            }

                            iState = EConnectionState.Connected;
                        }
                    }
                    else
                    {
                        bool cancelled;

                        lock (iLockObject)
                        {
                            cancelled = token.IsCancellationRequested;

                            if (!cancelled)
                            {
                                // The state stays Failed until the session manager supplies a new
                                // endpoint after NotifyFailed.
                                iState = EConnectionState.Failed;        // We failed, wait for refresh.
                            }
                        }

                        if (!cancelled)
                        {
                            iSessionManager.NotifyFailed();
                        }
                    }
                }

                if(!success)
                { // If we did not connect successfully, we dispose of the client ourselves
                    // otherwise it is handled automatically on close or listen thread failure.
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// The token source is swapped under the lock here, as in CreateConnectToken.
        /// </summary>
        private void Disconnect()
        { // Disconnect any connected socket, and cancel any in progress.
            WebSocketClientConnection client;

            lock (iLockObject)
            { // Get client connection and poke it under a rock.
                iConnectTokenSource?.Cancel();      // Cancel outstanding connect attempts.
                iConnectTokenSource?.Dispose();
                iConnectTokenSource = null;

                client = iSocketClient;
                iSocketClient = null;
                iState = EConnectionState.Disconnected;
            }

            client?.Dispose();
        }

        /// <summary>
        /// Internal cancellation token source for connect attempts, which
        /// are cancelled if a new one is created.
        /// </summary>
        /// <returns></returns>
        private CancellationTokenSource CreateConnectToken()
        { // Create and track cancellation tokens for current and pending connect attempts.
            var tokenSource = new CancellationTokenSource();

            lock(iLockObject)
            {
                // Cancel any in progress connect sequences.
                iConnectTokenSource?.Cancel();
                iConnectTokenSource?.Dispose();
                iConnectTokenSource = tokenSource;
            }

            return tokenSource;
        }

        /// <summary>
        /// Tries repeatedly until it connects, the time limit passes or the token is cancelled.
        /// With a 1000 ms delay and a 30000 ms timeout, that is about 30 attempts at most.
        /// </summary>
        private async Task<bool> RetryConnectClient(IWebSocketClientConnection aClient, Uri aConnectUri, CancellationToken aCancellationToken)
        { // Will attempt to connect a web socket, using internally defined retry parameters.
            var connectSuccess = false;         // Returned status.
            var startTime = DateTime.Now;
            var attempts = 1;
            var timeout = false;
            Exception lastError = null;

            while (!connectSuccess && !timeout && !aCancellationToken.IsCancellationRequested)
            { // Dependent on the underlying networking layer, we may see intermittent exceptions, so retry before giving up.
                try
                { // Attempt connection.
                    await aClient.Connect(aConnectUri, aCancellationToken);
                    connectSuccess = true;
                }
                catch (Exception e)
                {
                    lastError = e;
                    iLog.Write($"Failed to connect client socket, attempt: {attempts}");

                    ++attempts;

                    // Wait for retry delay.
                    await Task.Delay(iRetryDelayMs);
                }

                // The timeout is checked after the delay, so the last attempt may finish past
                // iRetryTimeoutMs.
                timeout = ((DateTime.Now - startTime).TotalMilliseconds >= iRetryTimeoutMs);
            }

            if(lastError != null)
            {
                iLog.Write($"Socket connect failure: last error: {lastError}");
            }

            return connectSuccess;
        }

        protected virtual void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                lock (iLockObject)
                {
                    // Setting iDisposed makes any later Connect return at once, for example one
                    // started by an endpoint notification already queued on the thread pool.
                    iDisposed = true;

                    iConnectTokenSource?.Cancel();      // Cancel outstanding connect attempts.
                    iConnectTokenSource?.Dispose();
                    iConnectTokenSource = null;
                    iEndpointSubscription.Dispose();

                    iSocketClient?.Dispose();
                    iSocketClient = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
