// Stand-in for the web services the app calls: an HttpListener on 127.0.0.1 that hands each request
// `/<host>/<path>` to the WebServices whose Hosts name <host> (the first that answers). Services are
// found by reflection; each server has its own instances, so state lives as long as the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class InternetServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, List<WebService>> services = new Dictionary<string, List<WebService>>(StringComparer.OrdinalIgnoreCase);

        public InternetServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            foreach (var type in typeof(WebService).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(WebService)) && !t.IsAbstract))
            {
                var service = (WebService)Activator.CreateInstance(type);
                service.Server = this;
                foreach (var host in service.Hosts)
                {
                    if (!services.TryGetValue(host, out var list)) services[host] = list = new List<WebService>();
                    list.Add(service);
                }
            }
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Loop);
        }

        public int Port { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        /// <summary>The stand-in's address for a real host: https://host/a/b is served at Url(host) + "a/b".</summary>
        public string Url(string host) => BaseUrl + host + "/";

        /// <summary>The stand-in's address for a real address: Url(uri.Host) followed by its path and query.</summary>
        public string Url(Uri uri) => Url(uri.Host) + uri.PathAndQuery.TrimStart('/');

        public T Service<T>() where T : WebService => services.Values.SelectMany(s => s).OfType<T>().First();

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimStart('/');
                var slash = path.IndexOf('/');
                var host = slash < 0 ? path : path.Substring(0, slash);
                var request = new WebRequest(context.Request, slash < 0 ? "/" : path.Substring(slash));
                var reply = services.TryGetValue(host, out var list) ? list.Select(s => s.Handle(request)).FirstOrDefault(r => r != null) : null;
                reply = reply ?? WebReply.Status(404, "no route for " + context.Request.Url.AbsolutePath);
                response.StatusCode = reply.StatusCode;
                foreach (var header in reply.Headers) response.Headers[header.Key] = header.Value;
                var bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
                response.ContentType = reply.ContentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                try { response.StatusCode = 500; } catch (Exception) { }
                Console.Error.WriteLine("Internet stand-in: " + e);
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>One web service of the stand-in; Handle answers null for a path it does not know.</summary>
    public abstract class WebService
    {
        public InternetServer Server { get; internal set; }

        public abstract IEnumerable<string> Hosts { get; }

        public abstract WebReply Handle(WebRequest request);

        /// <summary>Reads data/<name> (JSON) from beside the program.</summary>
        protected static JToken Data(string name)
        {
            return JToken.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name)));
        }

        /// <summary>The bytes in base64url: '-' and '_' for '+' and '/', without '=' padding.</summary>
        protected static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Whether the field's text contains the query, ignoring case (both lower-cased invariantly); a missing field is empty.</summary>
        protected static bool Matches(JToken field, string query)
        {
            return ((string)field ?? string.Empty).ToLowerInvariant().Contains(query.ToLowerInvariant());
        }
    }

    public sealed class WebRequest
    {
        internal WebRequest(HttpListenerRequest request, string path)
        {
            Method = request.HttpMethod;
            Path = path;
            Headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase);
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                Body = reader.ReadToEnd();
            }
            Query = Parse(request.Url.Query.TrimStart('?'));
            var contentType = request.ContentType ?? string.Empty;
            Form = contentType.StartsWith("application/x-www-form-urlencoded") ? Parse(Body) : new Dictionary<string, string>();
        }

        public string Method { get; }

        /// <summary>The path below the host, starting with '/'.</summary>
        public string Path { get; }

        public IReadOnlyDictionary<string, string> Query { get; }

        public IReadOnlyDictionary<string, string> Form { get; }

        public IReadOnlyDictionary<string, string> Headers { get; }

        public string Body { get; }

        /// <summary>The token of an "Authorization: Bearer &lt;token&gt;" header, else null.</summary>
        public string BearerToken => Headers.TryGetValue("Authorization", out var header) && header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;

        /// <summary>A value from the query, else from the form, else null.</summary>
        public string this[string key] => Query.TryGetValue(key, out var v) ? v : Form.TryGetValue(key, out v) ? v : null;

        /// <summary>The window of a paged list: "offset" (default 0) and "limit" (default the given one), neither below 0.</summary>
        public (int Offset, int Limit) Window(int defaultLimit)
        {
            var offset = int.TryParse(this["offset"], out var o) ? Math.Max(0, o) : 0;
            var limit = int.TryParse(this["limit"], out var l) ? Math.Max(0, l) : defaultLimit;
            return (offset, limit);
        }

        public JToken Json => string.IsNullOrEmpty(Body) ? null : JToken.Parse(Body);

        /// <summary>The body as JSON, or null when it is empty or not JSON.</summary>
        public JToken TryJson()
        {
            try
            {
                return Json;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Dictionary<string, string> Parse(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                values[key] = eq < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return values;
        }
    }

    public sealed class WebReply
    {
        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; } = "application/json";

        public string Body { get; set; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static WebReply Json(object value, int status = 200)
        {
            var body = value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value);
            return new WebReply { StatusCode = status, Body = body };
        }

        public static WebReply Text(string text, string contentType = "text/plain", int status = 200)
        {
            return new WebReply { StatusCode = status, ContentType = contentType, Body = text };
        }

        /// <summary>A sign-in page: a form posting back a username and a password, under the title if one is given.</summary>
        public static WebReply SignInForm(string title = null, int status = 200)
        {
            var heading = title == null ? string.Empty : "<h1>" + WebUtility.HtmlEncode(title) + "</h1>";
            return Text("<html><body>" + heading + "<form method=\"post\"><input name=\"username\"/><input name=\"password\" type=\"password\"/>" +
                        "<button type=\"submit\">Sign in</button></form></body></html>", "text/html", status);
        }

        public static WebReply Status(int status, string message = "")
        {
            return new WebReply { StatusCode = status, ContentType = "text/plain", Body = message };
        }

        public static WebReply Redirect(string location)
        {
            var reply = new WebReply { StatusCode = 302, ContentType = "text/plain", Body = string.Empty };
            reply.Headers["Location"] = location;
            return reply;
        }
    }
}
