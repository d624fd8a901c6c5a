/*
 * Sends requests described by IRestRequest through a supplied HttpClient and returns status-only,
 * stream or deserialized JSON results. ExecuteTaskAsync is the common path. It turns the request
 * into an HttpRequestMessage (URL segments, query string, headers, form or JSON body), sends it
 * under a token linked to this instance's source and the caller's, and optionally maps the status
 * to typed errors. Execute drops the body, ExecuteRaw hands the body stream to the caller, and
 * Execute<T> reads that stream and deserializes it. Dispose cancels every send in flight, and
 * logged parameters whose names are listed as sensitive are masked.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using CyreTro.Os.App;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ohLog;

namespace CyreTro.MediaEndpoint.Support
{
    public sealed class RestApi : IRestApi
    {
        private const int kDefaultRequestTimeoutMs = 20000;

        private readonly ohLog.ILog log;
        private readonly string baseUrl;
        private readonly HttpClient client;
        private readonly string serviceName;
        private readonly JsonSerializer jsonSerializer;
        private readonly IEnumerable<string> obfuscatedParameterNames;
        /// <summary>
        /// Every send is linked to this source, so cancelling it in Dispose stops all requests in
        /// flight at once.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private bool disposed;

        public RestApi(string baseUrl, ohLog.ILog log, string serviceName, HttpClient httpClient)
            : this(baseUrl, log, serviceName, new[] {"username", "password", "token", "refresh_token", "client_secret", "access_token", "device_code"}, httpClient)
        {
        }

        public RestApi(string baseUrl, ohLog.ILog log, string serviceName, IEnumerable<string> obfuscatedParameterNames, HttpClient httpClient)
        {
            this.log = log;
            this.baseUrl = baseUrl;
            client = httpClient;
            this.serviceName = serviceName;
            // A null list masks nothing. Null names stay null after the ?. call and never match a
            // non-null id.
            this.obfuscatedParameterNames = obfuscatedParameterNames==null ? new string[0] : obfuscatedParameterNames.Select(p => p?.ToLowerInvariant()).ToArray();

            cancellationTokenSource = new CancellationTokenSource();

            // These properties are set on the passed-in HttpClient, which HttpClient refuses once
            // it has started sending, so the client must be unused when handed over. Relative
            // request URLs resolve against baseUrl, and each send times out after 20 seconds.
            client.BaseAddress = new Uri(this.baseUrl);
            client.Timeout = TimeSpan.FromMilliseconds(kDefaultRequestTimeoutMs);

            jsonSerializer = new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            // The handler only logs and does not mark the error handled, so a deserialization
            // error still throws out of Execute<T>.
            jsonSerializer.Error += OnJsonSerializerError;
        }

        public bool LoggingEnabled { get; set; }

        public void Log(string aMessage)
        {
            // Writes unconditionally. Most logging here is guarded by LoggingEnabled, but request
            // exceptions, null content and failed reads always log.
            log.Write("{0}\n", aMessage);
        }

        /// <summary>
        /// Returns only status and reason; the body is disposed unread. A send canceled by the
        /// client's timeout faults the result with a TimeoutException.
        /// </summary>
        public Task<IRestResponse> Execute(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus = true)
        {
            // With NotOnCanceled, a send cancelled by Dispose or by the caller's token leaves the
            // returned task cancelled instead of running this continuation.
            return ExecuteTaskAsync(request, cancellationToken, checkResponseStatus).ContinueWith(
                task =>
                {
                    // A failed send or status faults the result with its own error, not a cancellation.
                    if (task.IsFaulted)
                    {
                        throw task.Exception.GetBaseException();
                    }

                    // task.Result is null when the send was canceled by the client's timeout.
                    if (task.Result == null)
                    {
                        throw new TimeoutException($"{serviceName} : RestApi request timed out: {request.Url}");
                    }

                    using (var responseMessage = task.Result)
                    {
                        return new RestResponse(responseMessage.StatusCode, responseMessage.ReasonPhrase) as IRestResponse;
                    }
                },
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.Default);
        }

        public Task<IRawRestResponse> ExecuteRaw(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus = true)
        {
            // The continuation is async because reading the content stream is awaited.
            // ContinueWith then yields a task of a task, which Unwrap flattens into the
            // stream-bearing result.
            return ExecuteTaskAsync(request, cancellationToken, checkResponseStatus).ContinueWith(
                    async t => 
                    {
                        if (t.IsFaulted)
                        {
                            // The base exception is rethrown so awaiting callers see the request
                            // error and not an AggregateException.
                            throw t.Exception.GetBaseException();
                        }

                        var response = t.Result;
                        // A null response here is the timed-out send that ExecuteTaskAsync reports
                        // as a null result. Unlike in Execute, it surfaces as a plain Exception
                        // naming the URL.
                        if (response == null || response.Content == null)
                        {
                            Log($"{serviceName} : RestApi returned response but the content was null.");
                            response?.Dispose();
                            // This throw terminates the continuation. A 'null' result would cause boilerplate code in consumer.
                            throw new Exception("RestApi response or response content was null: "+request.Url); 
                        }

                        // On success the response message is not disposed here. The caller owns
                        // Body and must dispose it to release the response.
                        var stream = await response.Content.ReadAsStreamAsync();
                        return new RawRestResponse(response.StatusCode, response.ReasonPhrase, stream) as IRawRestResponse;
                    }, 
                    cancellationToken,
                    TaskContinuationOptions.ExecuteSynchronously |
                    TaskContinuationOptions.NotOnCanceled,
                    TaskScheduler.Default)
                .Unwrap();
        }

        public Task<IRestResponse<T>> Execute<T>(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus = true)
        {
            // Built on ExecuteRaw, so it shares that method's cancellation, status check and
            // null-content handling before the body is parsed.
            return ExecuteRaw(request, cancellationToken, checkResponseStatus).ContinueWith(
                t =>
                {
                    if (t.IsFaulted)
                    {
                        throw t.Exception.GetBaseException();
                    }

                    var rawResponse = t.Result;
                    try
                    {
                        using (var stream = rawResponse.Body)
                        using (var streamReader = new StreamReader(stream))
                        {
                            // The whole body is read into a string first so it can be logged
                            // verbatim before parsing. The using blocks dispose the stream that
                            // ExecuteRaw handed over.
                            var rawResponseString = streamReader.ReadToEnd();
                            if (LoggingEnabled)
                            {
                                Log($"{serviceName} : {request.Url} [{rawResponse.StatusCode}] response:\n{rawResponseString}\n–");
                            }

                            using (var jsonReader = new JsonTextReader(new StringReader(rawResponseString)))
                            {
                                // The serializer ignores null JSON values, leaving those members
                                // at their defaults.
                                var result = jsonSerializer.Deserialize<T>(jsonReader);
                                return new RestResponse<T>(rawResponse.StatusCode, rawResponse.ReasonPhrase, result) as IRestResponse<T>;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Log($"{serviceName} : RestApi failed to read and/or deserialse the response. {e}");
                        // Read and parse failures are logged with the service name and rethrown,
                        // which faults the returned task.
                        throw e;
                    }
                    
                }, 
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        private Task<HttpResponseMessage> ExecuteTaskAsync(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus)
        {
            if (disposed)
            {
                return Task.FromCanceled<HttpResponseMessage>(cancellationToken);
            }

            // URL building, method mapping and header adding run synchronously. Their exceptions
            // (unfilled segments, unknown method) are therefore thrown directly from the Execute
            // call rather than faulting its task.
            var resource = BuildUrl(request);
            var http = GetHttpRequestMessage(request, resource);
            AddHeaders(http, request.Parameters);
            
            http.Content = GetContentFromParameters(request); // This doesn't need to be during ctor as Content is mutable. I separated it to make the code easier to read.

            // This is the best/only way to track a linked cancellation token.
            var requestCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, cancellationToken);
            // The linked token is cancelled by either Dispose or the caller. The continuation
            // disposes the linked source once the send settles.
            return client.SendAsync(http, requestCancellationTokenSource.Token).ContinueWith(t => 
            {
                requestCancellationTokenSource.Dispose();

                // A cancelled send, including one stopped by HttpClient's own timeout, becomes a
                // null result instead of a cancelled task, so the callers' null checks report it.
                if (t.IsCanceled)
                {
                    if (LoggingEnabled)
                    {
                        Log($"{serviceName} : RestApi request was canceled: {FormatRequest(request)}\n");
                    }
                    return null;
                }

                if (t.IsFaulted)
                {
                    var exception = t.Exception.GetBaseException();
                    Log($"{serviceName} : RestApi exception: {FormatRequest(request)}\n{exception}\n");
                    throw exception;
                }

                var response = t.Result;

                LogResponse(response);
                // With checkResponseStatus false, any status code reaches the caller, which can
                // then inspect it on the response object.
                if (checkResponseStatus)
                {
                    CheckResponseStatusCode(response);
                }

                return response;

            }, requestCancellationTokenSource.Token, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private void LogResponse(HttpResponseMessage response)
        {
            if (LoggingEnabled)
            {
                // ContentLength is null when the length is unknown, and is then logged as -1.
                var length = response.Content.Headers.ContentLength ?? -1;
                var absolutePath = response.Content.Headers.ContentLocation?.AbsolutePath ?? "unknown";
                
                Log($"Response from {absolutePath} : {response.StatusCode}, {length}, {response}");
            }
        }

        private void CheckResponseStatusCode(HttpResponseMessage response)
        {
            // Only 200, 201, 204 and 304 pass. 401, 404 and 412 map to their own error types, and
            // any other code, such as 202 Accepted or 500, becomes a generic RestError.
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                case System.Net.HttpStatusCode.Created:
                case System.Net.HttpStatusCode.NoContent:
                case System.Net.HttpStatusCode.NotModified:
                    break;
                case System.Net.HttpStatusCode.Unauthorized:
                    throw new RestAuthenticationError();
                case System.Net.HttpStatusCode.NotFound:
                    throw new NotFoundError();
                case System.Net.HttpStatusCode.PreconditionFailed:
                    throw new RestConcurrencyViolationError(new RestResponse(response.StatusCode, response.ReasonPhrase));
                default:
                    throw new RestError($"Error retrieving response.  Status code {response.StatusCode}", null);
            }
        }

        internal HttpContent GetContentFromParameters(IRestRequest request)
        {
            var encodedParameters = request.Parameters.Where(p => p.Type == EParameterType.RequestBody);
            var jsonParameters = request.Parameters.Where(p => p.Type == EParameterType.RequestBodyJson);
            
            // Form fields win: when any RequestBody parameter exists, JSON body parameters are
            // ignored. Only the first JSON parameter is ever serialized. With neither kind, the
            // request is sent without content.
            if (encodedParameters.Any())
            {
                // Each value becomes text through ToString, so non-string values use their own
                // formatting.
                return new FormUrlEncodedContent(encodedParameters.Select(p => new KeyValuePair<string, string>(p.Id, p.Value.ToString())));
            }

            if (jsonParameters.Any())
            {
                var json = JsonConvert.SerializeObject(jsonParameters.First().Value);
                return new StringContent(json, Encoding.UTF8, "application/json");
            }

            return null;
        }

        private string FormatRequest(IRestRequest request)
        {
            // For example, svc request ~ POST /token
            // [grant_type=refresh_token,refresh_token=********], with sensitive values masked.
            return
                $"{serviceName} request ~ {request.Method} {request.Url} [{string.Join(",", request.Parameters.Select(p => FormatParameter(p)))}]";
        }

        private string FormatParameter(IRequestParameter parameter)
        {
            if (parameter == null)
                return "NULL";
            return $"{parameter.Id}={ObfuscateParameterValue(parameter)}";
        }

        private string ObfuscateParameterValue(IRequestParameter aParameter)
        {
            if (aParameter?.Id != null && obfuscatedParameterNames.Contains(aParameter.Id.ToLowerInvariant()))
            {
                return "********";
            }
            // Null values print as NULL instead of throwing.
            return aParameter?.Value == null ? "NULL" : aParameter.Value.ToString();
        }

        private void AddHeaders(HttpRequestMessage request, IEnumerable<IRequestParameter> parameters)
        {
            // These go into HttpRequestHeaders, which rejects content headers such as
            // Content-Type. The body content sets its own content type.
            var headerParameters = parameters.Where(v => v.Type == EParameterType.Header);
            if (headerParameters.Any())
            {
                foreach (var requestHeader in headerParameters)
                {
                    // We know that the Value type must be IEnumerable<object> because RestRequest.AddHeader only accepts that.
                    IEnumerable<string> values = (requestHeader.Value as IEnumerable<object>).Select(v => v.ToString());
                    request.Headers.Add(requestHeader.Id, values);
                }
            }
        }

        private HttpRequestMessage GetHttpRequestMessage(IRestRequest request, string resource)
        {
            HttpRequestMessage message;
            switch (request.Method)
            {
                case EMethod.GET:
                    message = new HttpRequestMessage(HttpMethod.Get, resource);
                    break;
                case EMethod.POST:
                    message = new HttpRequestMessage(HttpMethod.Post, resource);
                    break;
                case EMethod.DELETE:
                    message = new HttpRequestMessage(HttpMethod.Delete, resource);
                    break;
                case EMethod.PUT:
                    message = new HttpRequestMessage(HttpMethod.Put, resource);
                    break;
                case EMethod.PATCH:
                    // PATCH is created from its method name rather than from a predefined
                    // HttpMethod property.
                    message = new HttpRequestMessage(new HttpMethod("PATCH"), resource);
                    break;
                default:
                    throw new InvalidOperationException("Attempting to perform request with invalid method.");
            }

            return message;
        }

        /// <summary>
        /// Appends the url parameters of an IRestRequest and returns the full URI as a String.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>The url of request as a String.</returns>
        public static string BuildUrl(IRestRequest request)
        {
            // Segments are replaced first, then leftover braces are rejected, then the query
            // string is appended. For Url /users/{id}/items with segment id=42 and query q="a b",
            // the result is /users/42/items?q=a%20b.
            var urlSegments = request.Parameters.Where(v => v.Type == EParameterType.UrlSegment);

            string result = request.Url;
            foreach (var requestSegment in urlSegments)
            {
                var placeholder = "{" + requestSegment.Id + "}";
                // Replace substitutes every occurrence of the placeholder, and the value is
                // inserted without escaping.
                result = result.Replace(placeholder, requestSegment.Value.ToString());
            }

            // Any leftover brace fails, including one that came from a substituted value rather
            // than from an unfilled placeholder.
            if (result.Contains("{") || result.Contains("}"))
            {
                throw new InvalidOperationException("Failed to fill out all url segment parameters. Perhaps they weren't all provided?");
            }

            var parameterString = GenerateQueryStringFromParams(request.Parameters);
            
            if (!string.IsNullOrEmpty(parameterString))
            {
                // A url that already has a query (a link handed out by a service) gets the
                // parameters appended to it.
                return $"{result}{(result.Contains("?") ? "&" : "?")}{parameterString}";
            }

            return result;
        }

        /// <summary>
        /// Generates the querystring that will be added to the url.
        /// Parameters are first filtered out of the IEnumerable, then are put through Uri.EscapeDataString.
        /// In the end either string is returned or, if the IEnumerable is empty, an empty string.
        /// </summary>
        /// <param name="parameters">The IEnumerable of parameters provided from the IRequest</param>
        /// <returns></returns>
        internal static string GenerateQueryStringFromParams(IEnumerable<IRequestParameter> parameters)
        {
            var queryStringParams = parameters.Where(v => v.Type == EParameterType.QueryString);
            var subs = new List<string>();
            foreach (var param in queryStringParams)
            {
                // Only values are escaped, not ids. One id added with a list value appears once
                // per element, as ids=1&ids=2.
                subs.Add($"{param.Id}={Uri.EscapeDataString(param.Value.ToString())}");
            }

            return string.Join("&", subs);
        }

        private void OnJsonSerializerError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs e)
        {
            if (LoggingEnabled) log.Write("JSON (de)serialisation error: {0}", e);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the flag first makes every later request skip building and sending.
                // Cancelling the source then stops each linked send in flight.
                disposed = true;

                jsonSerializer.Error -= OnJsonSerializerError;
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                client.CancelPendingRequests();
                // The HttpClient passed to the constructor is disposed here, so RestApi owns it
                // and it cannot be reused afterwards.
                client.Dispose();
            }
        }
    }
}
