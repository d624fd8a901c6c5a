using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App.HttpClients;
using Internet;

namespace AppTests
{
    /// <summary>
    /// Plays the host setting that sends the app's web requests to the Internet stand-in: a request
    /// for https://host/path is sent to the stand-in's address for that host.
    /// </summary>
    public sealed class InternetMessageHandlerFactory : IMessageHandlerFactory
    {
        private readonly InternetServer iServer;

        public InternetMessageHandlerFactory(InternetServer aServer)
        {
            iServer = aServer;
        }

        public HttpMessageHandler CreateMessageHandler()
        {
            return new Redirect(iServer);
        }

        private sealed class Redirect : DelegatingHandler
        {
            private readonly InternetServer iServer;

            public Redirect(InternetServer aServer) : base(new HttpClientHandler())
            {
                iServer = aServer;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage aRequest, CancellationToken aCancellationToken)
            {
                aRequest.RequestUri = new Uri(iServer.Url(aRequest.RequestUri));
                return base.SendAsync(aRequest, aCancellationToken);
            }
        }
    }
}
