using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.Os.App;

namespace CyreTro.Os.App.WebSockets
{
    /// <summary>
    /// Represents a thread-safe connection to a client web-socket.
    /// <remarks>
    /// <para>This implementation is thread-safe, it has a queue of outgoing messages and
    /// sends them sequentially in order.</para>
    /// </remarks>
    /// <seealso cref="IWebSocketClientConnection"/>
    /// </summary>
    public class WebSocketClientConnection : IWebSocketClientConnection
    {
        /// <summary>
        /// Each chunked send is split into 1024-byte frames. A 2500-byte message goes as 1024, 1024
        /// and 452, with end-of-message only on the last.
        /// </summary>
        const int kSendChunkSize = 1024;    // default chunk size is 1k
        const int kReadBufferSize = 1024;    // default chunk size is 1k

        readonly object lockObject;
        readonly bool sendChunked;
        readonly IClientWebSocketFactory socketFactory;
        readonly ohLog.ILog log;
        Task listenTask;
        CancellationTokenSource connectionTokenSource;
        TaskQueue sendQueue;
        IClientWebSocket socket;

        public WebSocketClientConnection(IClientWebSocketFactory socketFactory, bool sendChunked, ohLog.ILog log)
        {
            this.socketFactory = socketFactory;
            this.sendChunked = sendChunked;

            this.log = log.With("WebSocketClientConnection", "WebSocketClientConnection");

            lockObject = new object();
        }

        /// <summary>
        /// Any existing connection is torn down first, so at most one socket and send queue are
        /// live at a time.
        /// </summary>
        public async Task Connect(Uri uri, CancellationToken cancellationToken)
        {
            log.Write("Connecting...");
            // disconnect if already connected
            await Disconnect(cancellationToken);

            var newSocket = socketFactory.Create();
            var newSendQueue = new TaskQueue(log);

            // The new socket is published before ConnectAsync so Disconnect can find it while the
            // connect is in progress.
            lock (lockObject)
            {
                Do.Assert(socket == null, "Connect called when socket was not null");

                socket = newSocket;
                sendQueue = newSendQueue;
                connectionTokenSource = new CancellationTokenSource();
            }

            try
            {
                await newSocket.ConnectAsync(uri, cancellationToken);
                log.Write("Connected...");
            }
            catch
            {
                log.Write("Failed...");
                lock (lockObject)
                {
                    socket = null;
                    sendQueue = null;
                }
                newSocket.Dispose();
                newSendQueue.Dispose();

                // we're just using this to add logging statements, so rethrow
                throw;
            }
        }

        public async Task Disconnect(CancellationToken cancellationToken)
        {
            IClientWebSocket theSocket;
            CancellationTokenSource theConnectionTokenSource;
            Task theListenTask;
            TaskQueue theSendQueue;

            // make sure we grab a local reference inside the lock
            lock(lockObject)
            {
                theSocket = socket;
                theConnectionTokenSource = connectionTokenSource;
                theListenTask = listenTask;
                theSendQueue = sendQueue;

                socket = null;
                connectionTokenSource = null;
                listenTask = null;
                sendQueue = null;
            }

            // if not currently connected, then just exit
            if (theSocket != null)
            {
                log.Write("Disconnecting...");

                // The queue is disposed before cancelling so no further sends start on the closing
                // socket.
                theSendQueue.Dispose();

                // now, wait for the listening task to finish
                try
                {
                    theConnectionTokenSource?.Cancel();
                    // The wait is bounded at 5 seconds so a stuck receive cannot block disconnect
                    // forever.
                    theListenTask?.Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception e)
                {
                    // the listen task may have already been faulted because the websocket was closed
                    log.Write(e.ToString());
                }
                finally
                {
                    theConnectionTokenSource?.Dispose();
                }

                try
                {
                    await theSocket.CloseAsync(
                        EWebSocketCloseStatus.NormalClosure,
                        "Client Disconnect",
                        cancellationToken);
                }
                catch (Exception e)
                {
                    // we're already disconnected
                    log.Write(e.ToString());
                }
                finally
                {
                    try 
                    {
                        theSocket.Dispose();
                    }
                    catch (Exception e)
                    {
                      log.Write(e.ToString()); //items disposing of socket may have already disposed it
                    }
                }

                log.Write("Disconnected...");
            }
        }

        /// <summary>
        /// Requires a prior successful Connect. The loop runs until the connection token is
        /// cancelled, a close message is handled or an error has gone to errorHandler, since the
        /// socket then takes no more receives.
        /// </summary>
        public void Listen(Action<WebSocketMessage> handler, Action<Exception> errorHandler)
        {
            IClientWebSocket theSocket;
            CancellationToken theCancellationToken;
            Task theListenTask;

            lock (lockObject)
            {
                theSocket = socket;
                Do.Assert(connectionTokenSource != null);
                theCancellationToken = connectionTokenSource.Token;
            }

            Do.Assert(theSocket != null);
            theListenTask = Task.Run(async () =>
            {
                while (!theCancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var message = await Receive(theSocket, theCancellationToken);
                        handler(message);
                        if (message.MessageType == EWebSocketMessageType.Close)
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        errorHandler(e);
                        break;
                    }
                }
            });

            lock (lockObject)
            {
                listenTask = theListenTask;
            }
        }

        /// <summary>
        /// The returned task completes only once the queued send finishes. It is cancelled if the
        /// connection has been replaced by then or either token is cancelled.
        /// </summary>
        public Task Send(WebSocketMessage message, CancellationToken cancellationToken)
        {
            IClientWebSocket theSocket;
            CancellationTokenSource linkedTokenSource;
            var tcs = new TaskCompletionSource<bool>();
            ITaskQueue theSendQueue;

            lock (lockObject)
            {
                theSocket = socket;
                theSendQueue = sendQueue;
                // create a cancellation source that will be cancelled if either the given
                // token or the connectionTokenSource (if we close the connection) are cancelled.
                Do.Assert(connectionTokenSource != null);
                linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, 
                    connectionTokenSource.Token);
            }

            var linkedToken = linkedTokenSource.Token;

            // we should always have a channel to send on.
            Do.Assert(theSocket != null, "Send: not currently connected");
            Do.Assert(theSendQueue != null, "Send: no send queue");

            theSendQueue.Enqueue(() =>
            {
                lock (lockObject)
                {
                    // Skips sends queued against a socket that has since been disconnected or
                    // replaced.
                    if (!ReferenceEquals(socket, theSocket))
                    {
                        tcs.SetCanceled();
                        linkedTokenSource.Dispose();
                        return;
                    }
                }

                SendQueued(theSocket, message.Message, message.MessageType, linkedToken)
                    .ContinueWith(t =>
                        {
                            // Cancellation is checked before faults, so a send that fails because
                            // of cancellation reports as cancelled.
                            if (linkedToken.IsCancellationRequested)
                            {
                                tcs.SetCanceled();
                            }
                            else if (t.IsFaulted)
                            {
                                tcs.SetException(t.Exception);
                            }
                            else
                            {
                                tcs.SetResult(true);
                            }
                            linkedTokenSource.Dispose();
                        }, TaskScheduler.Default).Wait();
            });

            return tcs.Task;
        }

        private async Task SendQueued(
            IClientWebSocket s, byte[] bytes, EWebSocketMessageType messageType, CancellationToken cancellationToken)
        {
            if (sendChunked) {
                for (int remaining = bytes.Length, offset = 0; remaining > 0; offset += kSendChunkSize)
                {
                    var len = Math.Min(kSendChunkSize, remaining);
                    var segment = new ArraySegment<byte>(bytes, offset, len);
                    remaining -= len;

                    var endOfMessage = remaining == 0;
                    await s.SendAsync(segment, messageType, endOfMessage, cancellationToken);
                }
            } else {
                var segment = new ArraySegment<byte>(bytes, 0, bytes.Length);
                await s.SendAsync(segment, messageType, true, cancellationToken);
            }
        } 
        
        /// <summary>
        /// Collects frames until end-of-message. The message type comes from the last frame
        /// received.
        /// </summary>
        private async Task<WebSocketMessage> Receive(IClientWebSocket s, CancellationToken aCancellationToken)
        {
            var buffer = new byte[kReadBufferSize];
            var segment = new ArraySegment<byte>(buffer, 0, buffer.Length);
            using (var ms = new MemoryStream())
            {
                var endOfMessage = false;
                var receiveResult = await s.ReceiveAsync(segment, aCancellationToken);
                while (!endOfMessage)
                {
                    // On linux there is a bug where multiple receives can be returned one after the other
                    // Each still appearing as though they len ends on end of message. This code is a hack
                    // to "ignore" them at the client level
                    if (receiveResult.Count != 0 ||
                        receiveResult.CloseStatus == EWebSocketCloseStatus.Empty)
                    {
                        ms.Write(segment.Array, segment.Offset, receiveResult.Count);
                    }
                    endOfMessage = receiveResult.EndOfMessage;

                    if (!endOfMessage)
                        receiveResult = await s.ReceiveAsync(segment, aCancellationToken);
                }
                ms.Seek(0, SeekOrigin.Begin);

				return new WebSocketMessage
                {
                    MessageType = receiveResult.MessageType,
					Message = ms.ToArray()
                };
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Blocks on the async disconnect; errors are logged rather than thrown from
                    // Dispose.
                    Disconnect(CancellationToken.None).Wait();
                }
                catch (Exception e)
                {
                    log.Write($"Dispose: disconnect error: {e}");
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Models a message which is passed on the websocket
    /// </summary>
    public sealed class WebSocketMessage
    {
        /// <summary>
        /// Indicates whether the message is a binary or text message
        /// </summary>
        public EWebSocketMessageType MessageType { get; set; }

        /// <summary>
        /// The actual message body
        /// </summary>
        public byte[] Message { get; set; }
    }
}
