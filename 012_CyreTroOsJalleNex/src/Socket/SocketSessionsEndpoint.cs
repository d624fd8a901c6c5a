/*
 * Makes the HTTP calls behind socket sessions: a POST to create a session and a PUT to renew one.
 * Both calls send a versioned session media type in the Accept header and the bearer token in the
 * Authorization header. Both check for cancellation after the send and again after opening the
 * body, read the whole body, and log the status code. A success status is deserialised from JSON.
 * A 401 or 403 becomes InvalidTokenException, and any other failure becomes EndpointException
 * carrying the response.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.IO;

using System.Threading.Tasks;
using Newtonsoft.Json;

using CyreTro.Os.App.HttpClients;
using CyreTro.Os.JalleNex.Authentication;

using ohLog;


namespace CyreTro.Os.JalleNex.Socket
{
    public class SocketSessionsEndpoint : ISocketSessionsEndpoint
    { // Handles sending Http requests to services asking for session creation (connect) and token refresh (renew).
        private readonly ILog iLog = null;
        private readonly IHttpClientFactory iHttpClientFactory = null;

        public SocketSessionsEndpoint(ILog aLog, IHttpClientFactory aHttpClientFactory)
        { // Initialise service.
            iLog = aLog;
            iHttpClientFactory = aHttpClientFactory;
        }

        public async Task<SocketSessionsConnectResponse> Connect(Uri aEndpoint, string aBearerToken, CancellationToken aCancellationToken)
        { // Send a request to create a socket client connection, returning created connect endpoints.
            // A client is taken from the factory on each call, and the headers below are set on
            // its default headers rather than on the request message.
            var client = iHttpClientFactory.CreateClient();

            var request = new HttpRequestMessage(HttpMethod.Post, aEndpoint);
            MediaTypeWithQualityHeaderValue header = new MediaTypeWithQualityHeaderValue("application/vnd.peldevio.session+json");
            // The Version=1 parameter is attached to the media type, so the Accept value carries
            // the API version; Renew sends the identical header.
            header.Parameters.Add(new NameValueHeaderValue("Version", "1"));

            client.DefaultRequestHeaders.Accept.Add(header);
            // The token is sent as given; SocketSessionManager only calls Connect after checking
            // that its copy of the token is non-empty.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", aBearerToken);

            iLog.With(nameof(SocketSessionsEndpoint), nameof(Connect)).Write($"Request: {aEndpoint}");

            var response = await client.SendAsync(request, aCancellationToken);
            // If a newer connect or renew cancels the token while the request is in flight, this
            // throws OperationCanceledException instead of handing back a stale session;
            // RetryCreateSession catches it and then leaves its loop because the token is
            // cancelled.
            aCancellationToken.ThrowIfCancellationRequested();

            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                aCancellationToken.ThrowIfCancellationRequested();

                using (var reader = new StreamReader(stream))
                {
                    // The body is read in full before the status is checked, so error responses
                    // are consumed as well.
                    var json = reader.ReadToEnd();

                    iLog.With(nameof(SocketSessionsEndpoint), nameof(Connect)).Write($"Response {response.StatusCode}");

                    if(response.IsSuccessStatusCode)
                    { // Deserialise and return repsonse.
                        // SocketSessionManager.Connect then picks the links with rel "connect" and
                        // "self" using Single, so a missing or repeated relation throws there.
                        return JsonConvert.DeserializeObject<SocketSessionsConnectResponse>(json);
                    }
                    else
                    {
                        // Only 401 and 403 map to InvalidTokenException, which the session manager
                        // answers with TryRenewToken; other failures such as 500 fall through to
                        // EndpointException and are only logged and retried.
                        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                        { // Request must have used an outdated token.
                            throw new InvalidTokenException();
                        }
                        else
                        { // Bad request.  Throw Os Endpoint exception.
                            throw new EndpointException("SocketSessionsEndpoint: Connect failed.", response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same sequence as Connect, but it sends a PUT to the renew URI built from the "self"
        /// link; the caller awaits this and ignores the returned object.
        /// </summary>
        public async Task<SocketSessionsRenewResponse> Renew(Uri aEndpoint, string aBearerToken, CancellationToken aCancellationToken)
        { // Request a renew of the current token.
            var client = iHttpClientFactory.CreateClient();

            var request = new HttpRequestMessage(HttpMethod.Put, aEndpoint);
            MediaTypeWithQualityHeaderValue header = new MediaTypeWithQualityHeaderValue("application/vnd.peldevio.session+json");
            header.Parameters.Add(new NameValueHeaderValue("Version", "1"));

            client.DefaultRequestHeaders.Accept.Add(header);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", aBearerToken);

            iLog.With(nameof(SocketSessionsEndpoint), nameof(Renew)).Write($"Request: {aEndpoint}");

            var response = await client.SendAsync(request, aCancellationToken);
            aCancellationToken.ThrowIfCancellationRequested();

            using (var stream = await response.Content.ReadAsStreamAsync())
            {
                aCancellationToken.ThrowIfCancellationRequested();

                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();

                    iLog.With(nameof(SocketSessionsEndpoint), nameof(Renew)).Write($"Response {response.StatusCode}");

                    if (response.IsSuccessStatusCode)
                    { // Deserialse and return response.
                        // SocketSessionsRenewResponse declares no properties, so a successful
                        // renew yields only an empty object.
                        return JsonConvert.DeserializeObject<SocketSessionsRenewResponse>(json);
                    }
                    else
                    {
                        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                        { // Request must have used an outdated token.
                            // On this path SocketSessionManager.Renew requests a new token and
                            // then restarts the whole connect sequence.
                            throw new InvalidTokenException();
                        }
                        else
                        { // Bad request.  Throw Os Endpoint exception.
                            throw new EndpointException("SocketSessionsEndpoint: Renew failed.", response);
                        }
                    }
                }
            }
        }
    }
}
