/*
 * Declares the contracts of the account service's socket layer. These cover received and sent
 * messages with suspend and resume, a parsed message shape, a factory that parses raw strings, a
 * session manager that publishes the endpoint and is told of failures, and an endpoint that opens
 * or renews a session with a bearer token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTro.Os.App.WebSockets;

namespace CyreTro.Os.JalleNex.Socket
{
    public interface ISocketManager
    {
        IObservable<WebSocketMessage> ReceivedMessages { get; }
        void Suspend();
        void Resume();
        void Send(WebSocketMessage aMessage);
    }

    public interface ISocketMessage
    {
        string Type { get; }
        JObject Payload { get; }
        JObject Meta { get; }
        bool Error { get; }
    }

    public interface ISocketMessageFactory
    {
        ISocketMessage Create(string message);
    }

    public interface ISocketSessionManager
    {
        IObservable<string> SessionEndpoint { get; }
        void NotifyFailed();
        void SetSuspended(bool aSuspended);
    }

    public interface ISocketSessionsEndpoint
    {
        Task<SocketSessionsConnectResponse> Connect(Uri aEndpoint, string aBearerToken, CancellationToken aCancellationToken);
        Task<SocketSessionsRenewResponse> Renew(Uri aEndpoint, string aBearerToken, CancellationToken aCancellationToken);
    }
}
