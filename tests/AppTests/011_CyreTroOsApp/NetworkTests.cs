/*
 * Tests the in-house HTTP framework and the web socket client connection against real servers on
 * the loopback address. The HTTP test starts a server whose handler replies with the request's
 * method, path and body as plain text, then posts to it with HttpClient. Each web socket test
 * binds an HttpListener on a port from FreePort, runs a server task alongside a
 * WebSocketClientConnection, and waits on TaskCompletionSources with 5-second limits, so a hang
 * fails an assertion instead of blocking. Echo records how many receives each message took in a
 * list it shares with the test under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Os.App.WebSockets;
using Xunit;

namespace AppTests.CyreTroOsApp
{
    public class NetworkTests
    {
        [Fact]
        public async Task HttpServerAnswersPostedRequest()
        {
            var factory = new HttpFrameworkFactory();
            using (var server = factory.Create(environment => Task.Run(() =>
            {
                var request = new HttpRequest(new HttpEnvironment(environment).Environment());
                var body = new StreamReader(request.RequestBody).ReadToEnd();
                // The reply joins method, path segments and body; posting "network add" to
                // mock/run gives "POST mock/run network add".
                request.Send(Encoding.UTF8.GetBytes(request.Method + " " + string.Join("/", request.Path) + " " + body), "text/plain");
            }), 4))
            {
                server.Start();
                using (var client = new HttpClient())
                {
                    var response = await client.PostAsync(server.GetUri(new[] { "mock", "run" }), new StringContent("network add"));
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
                    Assert.Equal("POST mock/run network add", await response.Content.ReadAsStringAsync());
                }
            }
        }

        // A web socket on 127.0.0.1 that answers each message with "echo:" and the message, until the
        // client leaves.
        private static async Task Echo(HttpListener aListener, List<int> aFrameCounts)
        {
            // Only one context is accepted, so this server serves a single client.
            var context = await aListener.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // Each ReceiveAsync fills at most this buffer, and each call counts toward frames.
            var buffer = new byte[8192];
            while (true)
            {
                // A fresh stream per message keeps one message's chunks from mixing into the next
                // reply.
                var message = new MemoryStream();
                System.Net.WebSockets.WebSocketReceiveResult result;
                int frames = 0;
                try
                {
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                        frames++;
                    }
                    while (!result.EndOfMessage);
                }
                catch (WebSocketException)
                {
                    // The client went away.
                    return;
                }
                // A Close ends the task normally, which the first web socket test relies on when
                // it awaits the server after Disconnect.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                // The test reads this list after both echoes arrive, while Echo runs on pool
                // threads.
                lock (aFrameCounts)
                {
                    aFrameCounts.Add(frames);
                }
                // The echo goes out as a single text message, with endOfMessage true.
                var reply = Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(message.ToArray()));
                await socket.SendAsync(new ArraySegment<byte>(reply), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port; the probe is stopped so the
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task WebSocketClientConnectionConnectsSendsReceivesAndDisconnects()
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            var frameCounts = new List<int>();
            // Not awaited here: Echo runs alongside the client and is awaited at the end.
            var server = Echo(listener, frameCounts);

            var received = new List<string>();
            var errors = new List<Exception>();
            // Continuations run asynchronously so the awaiting test does not resume inside the
            // Listen callback while it holds the lock on received.
            var gotBoth = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var connection = new WebSocketClientConnection(new ClientWebSocketFactory(), true, new ohLog.Log()))
            {
                await connection.Connect(new Uri(string.Format("ws://127.0.0.1:{0}/", port)), CancellationToken.None);
                // The callback completes gotBoth once the second echo arrives; errors are kept for
                // the later Assert.Empty.
                connection.Listen(m =>
                {
                    lock (received)
                    {
                        received.Add(Encoding.UTF8.GetString(m.Message));
                        if (received.Count == 2)
                        {
                            gotBoth.TrySetResult(true);
                        }
                    }
                }, e => errors.Add(e));

                // Two long messages sent back to back: each goes out as 1024-byte frames, one
                // message after the other.
                var first = new string('a', 2500);
                var second = new string('b', 1500);
                // Both sends start before either is awaited, so they overlap and the connection
                // has to keep their frames apart.
                var sends = new[]
                {
                    connection.Send(new WebSocketMessage { MessageType = EWebSocketMessageType.Text, Message = Encoding.UTF8.GetBytes(first) }, CancellationToken.None),
                    connection.Send(new WebSocketMessage { MessageType = EWebSocketMessageType.Text, Message = Encoding.UTF8.GetBytes(second) }, CancellationToken.None),
                };
                await Task.WhenAll(sends);
                // If no second echo comes within 5 s, WhenAny returns the delay task and the
                // assertion fails.
                Assert.True(await Task.WhenAny(gotBoth.Task, Task.Delay(5000)) == gotBoth.Task);

                Assert.Equal(new[] { "echo:" + first, "echo:" + second }, received);
                // Frames of 1024 bytes: 2500 bytes go as 1024 + 1024 + 452, three frames; 1500
                // bytes go as 1024 + 476, two.
                Assert.Equal(new[] { 3, 2 }, frameCounts);
                Assert.Empty(errors);

                // Disconnect makes Echo receive a Close and return, which the next line waits for.
                await connection.Disconnect(CancellationToken.None);
                Assert.True(await Task.WhenAny(server, Task.Delay(5000)) == server);
                // Awaiting the finished server rethrows any exception Echo ended with.
                await server;
            }
            listener.Close();
        }

        [Fact]
        public async Task WebSocketClientConnectionStopsListeningWhenTheServerCloses()
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            // The server accepts one socket, sends a normal close with "bye" and finishes without
            // waiting for the client.
            var server = Task.Run(async () =>
            {
                var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            });

            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var errors = 0;
            using (var connection = new WebSocketClientConnection(new ClientWebSocketFactory(), true, new ohLog.Log()))
            {
                await connection.Connect(new Uri(string.Format("ws://127.0.0.1:{0}/", port)), CancellationToken.None);
                // The callback completes closed with whether the message is a Close; errors are
                // counted with Interlocked because it may run on another thread.
                connection.Listen(m => closed.TrySetResult(m.MessageType == EWebSocketMessageType.Close), e => Interlocked.Increment(ref errors));
                await server;
                // Passes only if the first message the client reports is a Close.
                Assert.True(await Task.WhenAny(closed.Task, Task.Delay(5000)) == closed.Task && closed.Task.Result);
                // The pause lets any receive errors raised after the close be counted before the
                // check.
                await Task.Delay(500);
                Assert.True(errors <= 1, errors + " receive errors");
            }
            listener.Close();
        }
    }
}
