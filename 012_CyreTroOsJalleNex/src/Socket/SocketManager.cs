/*
 * Fronts the socket layer for callers. It stores the authentication service, the session endpoint
 * client, the websocket factory and the two URI bases, and exposes received messages through a
 * Subject that is shown to callers only as an observable. Suspend and Resume pass through to the
 * session manager field and do nothing while it is null. Send asserts that the connection manager
 * field is set before forwarding to it. Disposal releases both managers and then completes the
 * subject.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using CyreTro.Os.App;
using CyreTro.Os.App.WebSockets;
using CyreTro.Os.JalleNex.Authentication;
using ohLog;


namespace CyreTro.Os.JalleNex.Socket
{
    public class SocketManager : ISocketManager, IDisposable
    {
        private static readonly int kSocketRetryDelayMs = 1000;
        /// <summary>
        /// 30 * 1000 is 30 seconds expressed in milliseconds.
        /// </summary>
        private static readonly int kSocketTimeoutMs = 30 * 1000;
        private static readonly int kSessionInitialDelayMs = 1000;

        private readonly IJalleNexAuthentication iJalleNexAuthentication = null;
        private readonly ISocketSessionsEndpoint iSocketSessionsEndpoint = null;
        private readonly IClientWebSocketFactory iSocketFactory = null;
        private readonly string iSessionEndpointUriBase = null;
        private readonly string iWssEndpointUriBase = null;
        private readonly ILog iLog = null;
        private readonly Subject<WebSocketMessage> iSubject = null;
        private SocketConnectionManager iSocketConnectionManager = null;
        private SocketSessionManager iSocketSessionManager = null;

        public SocketManager(IJalleNexAuthentication aJalleNexAuthentication, ISocketSessionsEndpoint aSocketSessionsEndpoint, IClientWebSocketFactory aSocketFactory, string aSessionEndpointUriBase, string aWssEndpointUriBase, ILog aLog)
        { // Initialise connection manager.
            iJalleNexAuthentication = aJalleNexAuthentication;
            iSocketSessionsEndpoint = aSocketSessionsEndpoint;
            iSocketFactory = aSocketFactory;
            iSessionEndpointUriBase = aSessionEndpointUriBase;
            iWssEndpointUriBase = aWssEndpointUriBase;

            iLog = aLog.With(nameof(SocketManager), nameof(SocketManager));

            iSubject = new Subject<WebSocketMessage>();
        }

        public IObservable<WebSocketMessage> ReceivedMessages
        {
            get { return iSubject; }
        }

        public void Suspend()
        { // Suspend our currently connected session, disconnect client sockets etc.
            iSocketSessionManager?.SetSuspended(true);
        }

        public void Resume()
        { // resume sessions.
            iSocketSessionManager?.SetSuspended(false);
        }

        public void Send(WebSocketMessage aMessage)
        { // Send a message, this will only be queued and will go out in session is in progress.
            Do.Assert(iSocketConnectionManager != null, "Not started!");

            // The Task returned by the connection manager is discarded, so a queued or failed send
            // cannot be observed or awaited from here.
            iSocketConnectionManager.Send(aMessage, CancellationToken.None);
        }

        protected virtual void Dispose(bool aDisposing)
        { // Dispose of Os resources.
            if (aDisposing)
            {
                // The connection manager is disposed first, which drops its subscription to the
                // session manager's endpoint observable before the session manager disposes that
                // subject.
                iSocketConnectionManager?.Dispose();
                iSocketSessionManager?.Dispose();
                // Subscribers to ReceivedMessages lose their source here, so this object must not
                // be used after Dispose.
                iSubject.Dispose();
            }
        }

        public void Dispose()
        { // Dispose;
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
