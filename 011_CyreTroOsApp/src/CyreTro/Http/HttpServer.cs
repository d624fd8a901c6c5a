/*
 * Runs a local HTTP server on HttpListener and passes each request to a handler as a dictionary
 * keyed by the OWIN names in HttpKeys; HttpEnvironment and HttpRequest are typed views of that
 * same dictionary. Address and Port must be set before Start, which picks a free port when Port is
 * 0, starts listening and leaves a background loop accepting requests. Each request takes a slot
 * of a semaphore sized by aMaxConnections and runs on the thread pool. Its response body is
 * buffered in memory and sent with status and headers only when the handler's task ends. Disposing
 * stops the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Http
{
    public interface IHttpFrameworkFactory
    {
        /// <summary>
        /// A server that hands each request, as an OWIN-style environment, to aHandler; at most
        /// aMaxConnections requests are handled at once.
        /// </summary>
        IHttpFramework Create(Func<IDictionary<string, object>, Task> aHandler, uint aMaxConnections);
    }

    /// <summary>
    /// Handed on by the start; no caller asks it for anything.
    /// </summary>
    public interface IHttpWatchdogFactory
    {
    }

    /// <summary>
    /// Entry names of the environment Serve builds, which fixes their types: method, path and query
    /// are strings, headers are case-insensitive string-array dictionaries, bodies are Streams and
    /// the status code is a boxed int.
    /// </summary>
    public static class HttpKeys
    {
        public const string kRequestMethod = "owin.RequestMethod";
        public const string kRequestPath = "owin.RequestPath";
        public const string kRequestQueryString = "owin.RequestQueryString";
        public const string kRequestHeaders = "owin.RequestHeaders";
        public const string kRequestBody = "owin.RequestBody";
        public const string kResponseStatusCode = "owin.ResponseStatusCode";
        public const string kResponseHeaders = "owin.ResponseHeaders";
        public const string kResponseBody = "owin.ResponseBody";
    }

    public class HttpFrameworkFactory : IHttpFrameworkFactory
    {
        public IHttpFramework Create(Func<IDictionary<string, object>, Task> aHandler, uint aMaxConnections)
        {
            return new HttpFramework(aHandler, aMaxConnections);
        }
    }

    /// <summary>
    /// An HttpListener on Address:Port (127.0.0.1 unless set; port 0 takes a free one at Start).
    /// The response is sent when the handler's task ends.
    /// </summary>
    public class HttpFramework : IHttpFramework
    {
        private readonly Func<IDictionary<string, object>, Task> iHandler;
        private readonly SemaphoreSlim iConnections;
        private readonly HttpListener iListener = new HttpListener();

        public HttpFramework(Func<IDictionary<string, object>, Task> aHandler, uint aMaxConnections)
        {
            iHandler = aHandler;
            // A limit of 0 becomes 1, since a semaphore with no slots would leave every accepted
            // request waiting forever.
            iConnections = new SemaphoreSlim((int)Math.Max(1, aMaxConnections));
            Address = IPAddress.Loopback.ToString();
        }

        public uint Port { get; set; }

        public string Address { get; set; }

        public void Start()
        {
            // HttpListener needs a concrete port in its prefix, so a TcpListener bound to port 0
            // lets the system choose a free one; its number is kept in Port and the probe released
            // before the listener claims it.
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Parse(Address), 0);
                probe.Start();
                Port = (uint)((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            // Changing Address or Port after Start alters what GetUri returns but not what is
            // listened on.
            iListener.Prefixes.Add(string.Format("http://{0}:{1}/", Address, Port));
            iListener.Start();
            Task.Run(Accept);
        }

        public IEnumerable<CyreTro.Tcp.ITcpSessionDiagnostics> GetTcpDiagnostics()
        {
            return Enumerable.Empty<CyreTro.Tcp.ITcpSessionDiagnostics>();
        }

        public string GetUri(IEnumerable<string> aPath)
        {
            return string.Format("http://{0}:{1}/{2}", Address, Port, string.Join("/", aPath.Select(Uri.EscapeDataString)));
        }

        private async Task Accept()
        {
            while (iListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await iListener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once Dispose stops or closes the listener, so this
                    // return is how the loop ends.
                    return;
                }
                // The slot is taken after a context is accepted, so with every slot busy the loop
                // holds that one request and accepts no more until a Serve call releases its slot.
                await iConnections.WaitAsync();
                // The task is discarded; Serve catches its own exceptions and releases the slot
                // itself.
                var ignored = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext aContext)
        {
            try
            {
                var request = aContext.Request;
                var response = aContext.Response;
                var headers = request.Headers.AllKeys.Where(k => k != null).ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase);
                var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                var body = new MemoryStream();
                // Status starts at 200, so a handler that only writes a body answers 200.
                var environment = new Dictionary<string, object>
                {
                    { HttpKeys.kRequestMethod, request.HttpMethod },
                    { HttpKeys.kRequestPath, request.Url.AbsolutePath },
                    { HttpKeys.kRequestQueryString, request.Url.Query.TrimStart('?') },
                    { HttpKeys.kRequestHeaders, headers },
                    { HttpKeys.kRequestBody, request.InputStream },
                    { HttpKeys.kResponseStatusCode, 200 },
                    { HttpKeys.kResponseHeaders, responseHeaders },
                    { HttpKeys.kResponseBody, body },
                };
                try
                {
                    await iHandler(environment);
                }
                catch (Exception)
                {
                    // Headers and body the handler had already written are still sent with the
                    // 500.
                    environment[HttpKeys.kResponseStatusCode] = 500;
                }
                // The status entry must hold a boxed int; anything else throws here and the outer
                // catch aborts the connection.
                response.StatusCode = (int)environment[HttpKeys.kResponseStatusCode];
                foreach (var header in responseHeaders)
                {
                    foreach (var value in header.Value)
                    {
                        response.AppendHeader(header.Key, value);
                    }
                }
                // The whole body is known, so its length is set before any byte goes out; Position
                // is reset because the handler's writes left it at the end.
                response.ContentLength64 = body.Length;
                body.Position = 0;
                await body.CopyToAsync(response.OutputStream);
                response.Close();
            }
            catch (Exception)
            {
                // A failure while answering aborts the connection rather than sending a partial
                // reply.
                aContext.Response.Abort();
            }
            finally
            {
                // Releases the slot Accept took for this context, whichever way Serve ended.
                iConnections.Release();
            }
        }

        public void Dispose()
        {
            if (iListener.IsListening)
            {
                iListener.Stop();
            }
            iListener.Close();
        }
    }

    /// <summary>
    /// The environment of one request.
    /// </summary>
    public class HttpEnvironment : IHttpEnvironment
    {
        private readonly IDictionary<string, object> iEnvironment;

        public HttpEnvironment(IDictionary<string, object> aEnvironment)
        {
            iEnvironment = aEnvironment;
        }

        public IHttpEnvironment Environment()
        {
            return this;
        }

        public IEnumerable<string> Path
        {
            // Derived on each read: "/a/b%20c/" gives "a", "b c".
            get { return CyreTro.Os.App.Lri.ParsePath((string)this[HttpKeys.kRequestPath]); }
        }

        public object this[string aKey]
        {
            get
            {
                object value;
                return iEnvironment.TryGetValue(aKey, out value) ? value : null;
            }
            set { iEnvironment[aKey] = value; }
        }
    }

    /// <summary>
    /// A request as its handler sees it: the method, path and body, and Send to answer.
    /// </summary>
    public class HttpRequest
    {
        private readonly IHttpEnvironment iEnvironment;

        public HttpRequest(IHttpEnvironment aEnvironment)
        {
            iEnvironment = aEnvironment;
        }

        public string Method { get { return (string)iEnvironment[HttpKeys.kRequestMethod]; } }

        public IEnumerable<string> Path { get { return iEnvironment.Path; } }

        public Stream RequestBody { get { return (Stream)iEnvironment[HttpKeys.kRequestBody]; } }

        /// <summary>
        /// Replaces any earlier Content-Type and appends the bytes to the buffered body, so two
        /// calls send both contents under the last type; the status is left as it is, 200 unless
        /// the handler changed it.
        /// </summary>
        public void Send(byte[] aContent, string aContentType)
        {
            var headers = (IDictionary<string, string[]>)iEnvironment[HttpKeys.kResponseHeaders];
            headers["Content-Type"] = new[] { aContentType };
            ((Stream)iEnvironment[HttpKeys.kResponseBody]).Write(aContent, 0, aContent.Length);
        }
    }
}
