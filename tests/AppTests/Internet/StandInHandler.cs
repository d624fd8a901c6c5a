using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Internet;

namespace AppTests.StandIns
{
    /// <summary>
    /// Sends a request for a real address (https://host/path) to the web-service stand-in, for the
    /// clients that keep absolute addresses. Redirects are not followed, so nothing leaves this
    /// machine.
    /// </summary>
    public sealed class StandInHandler : DelegatingHandler
    {
        private readonly InternetServer iServer;

        public StandInHandler(InternetServer aServer)
            : base(new HttpClientHandler { AllowAutoRedirect = false })
        {
            iServer = aServer;
        }

        public static HttpClient Client(InternetServer aServer)
        {
            return new HttpClient(new StandInHandler(aServer));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage aRequest, CancellationToken aCancellationToken)
        {
            var uri = aRequest.RequestUri;
            if (!uri.IsLoopback)
            {
                aRequest.RequestUri = new Uri(iServer.Url(uri.Host) + uri.PathAndQuery.TrimStart('/'));
            }
            return base.SendAsync(aRequest, aCancellationToken);
        }
    }
}
