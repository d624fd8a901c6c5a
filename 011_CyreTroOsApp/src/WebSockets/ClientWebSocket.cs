/*
 * Wraps the platform's System.Net.WebSockets.ClientWebSocket in app-level types: its own
 * message-type and close-status enums, an immutable receive result, and interfaces for the socket,
 * its factory and a higher-level connection. The ClientWebSocket adapter owns one platform socket
 * and forwards each call to it. Message types cross over by a plain cast, while close statuses go
 * through a code table in both directions. The factory hands out a new adapter on each call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Os.App.WebSockets
{
    /// <summary>
    /// The members keep the order of the platform's WebSocketMessageType (Text, Binary, Close),
    /// because SendAsync and ReceiveAsync convert between the two by numeric cast; reordering them
    /// would swap message kinds silently.
    /// </summary>
    public enum EWebSocketMessageType
    {
        Text,
        Binary,
        Close
    }

    /// <summary>
    /// Empty stands for no close status (a data frame).
    /// </summary>
    public enum EWebSocketCloseStatus
    {
        /// <summary>
        /// Each member's position is its index into kCodes in ClientWebSocket, so members here and
        /// entries there must be added or reordered together.
        /// </summary>
        Empty,
        NormalClosure,
        EndpointUnavailable,
        ProtocolError,
        InvalidMessageType,
        InvalidPayloadData,
        PolicyViolation,
        MessageTooBig,
        MandatoryExtension,
        InternalServerError
    }

    /// <summary>
    /// Count is the number of bytes the receive wrote into the caller's buffer. CloseStatus stays
    /// Empty unless the frame carried a close status.
    /// </summary>
    public class WebSocketReceiveResult
    {
        public WebSocketReceiveResult(int aCount, EWebSocketMessageType aMessageType, bool aEndOfMessage, EWebSocketCloseStatus aCloseStatus, string aCloseStatusDescription)
        {
            Count = aCount;
            MessageType = aMessageType;
            EndOfMessage = aEndOfMessage;
            CloseStatus = aCloseStatus;
            CloseStatusDescription = aCloseStatusDescription;
        }

        public int Count { get; }
        public EWebSocketMessageType MessageType { get; }
        public bool EndOfMessage { get; }
        public EWebSocketCloseStatus CloseStatus { get; }
        public string CloseStatusDescription { get; }
    }

    public interface IClientWebSocket : IDisposable
    {
        Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
        Task CloseAsync(EWebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken);
        Task SendAsync(ArraySegment<byte> buffer, EWebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken);
        Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken);
    }

    public interface IClientWebSocketFactory
    {
        IClientWebSocket Create();
    }

    public interface IWebSocketClientConnection : IDisposable
    {
        Task Connect(Uri uri, CancellationToken cancellationToken);
        Task Disconnect(CancellationToken cancellationToken);
        void Listen(Action<WebSocketMessage> handler, Action<Exception> errorHandler);
        Task Send(WebSocketMessage message, CancellationToken cancellationToken);
    }

    /// <summary>
    /// IClientWebSocket over System.Net.WebSockets.ClientWebSocket.
    /// </summary>
    public class ClientWebSocket : IClientWebSocket
    {
        /// <summary>
        /// Created with the adapter and released by Dispose. The caller owns the adapter and must
        /// dispose it.
        /// </summary>
        private readonly System.Net.WebSockets.ClientWebSocket iSocket = new System.Net.WebSockets.ClientWebSocket();

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            return iSocket.ConnectAsync(uri, cancellationToken);
        }

        public Task CloseAsync(EWebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
        {
            // The app status becomes a numeric close code through ToStatus; for example
            // NormalClosure is index 1, which gives kCodes[1], 1000.
            return iSocket.CloseAsync((System.Net.WebSockets.WebSocketCloseStatus)ToStatus(closeStatus), statusDescription, cancellationToken);
        }

        public Task SendAsync(ArraySegment<byte> buffer, EWebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
        {
            return iSocket.SendAsync(buffer, (System.Net.WebSockets.WebSocketMessageType)messageType, endOfMessage, cancellationToken);
        }

        /// <summary>
        /// Awaits the platform receive, then repackages its result so callers never see the
        /// platform types.
        /// </summary>
        public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
        {
            var result = await iSocket.ReceiveAsync(buffer, cancellationToken);
            // The platform reports a close status only on a close frame; data frames get Empty,
            // and a close code not in kCodes reads as ProtocolError.
            var status = result.CloseStatus.HasValue ? FromStatus((int)result.CloseStatus.Value) : EWebSocketCloseStatus.Empty;
            return new WebSocketReceiveResult(result.Count, (EWebSocketMessageType)result.MessageType, result.EndOfMessage, status, result.CloseStatusDescription);
        }

        public void Dispose()
        {
            iSocket.Dispose();
        }

        /// <summary>
        /// Indexed by EWebSocketCloseStatus: Empty is index 0, and InternalServerError is index 9,
        /// which holds 1011.
        /// </summary>
        private static readonly int[] kCodes = { 1005, 1000, 1001, 1002, 1003, 1007, 1008, 1009, 1010, 1011 };

        private static int ToStatus(EWebSocketCloseStatus aStatus)
        {
            // There is no range check, so a value outside 0..9 throws IndexOutOfRangeException.
            return kCodes[(int)aStatus];
        }

        private static EWebSocketCloseStatus FromStatus(int aCode)
        {
            // This is a linear search for the code's position. For example, 1009 is found at index
            // 7 and gives MessageTooBig, while 4000 is not found (-1) and falls back to
            // ProtocolError.
            var index = Array.IndexOf(kCodes, aCode);
            return index < 0 ? EWebSocketCloseStatus.ProtocolError : (EWebSocketCloseStatus)index;
        }
    }

    public class ClientWebSocketFactory : IClientWebSocketFactory
    {
        /// <summary>
        /// Each call gives a new, unconnected socket that the caller must dispose.
        /// </summary>
        public IClientWebSocket Create()
        {
            return new ClientWebSocket();
        }
    }
}
