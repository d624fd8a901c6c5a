using System.Collections.Generic;
using System.Net.Http;

namespace CyreTro.Os.App.HttpClients
{
    public interface IHttpClientFactory
    {
        HttpClient CreateClient();
        HttpClient CreateClient(IEnumerable<string> configuratorsToApply);
    }

    public interface IMessageHandlerFactory
    {
        HttpMessageHandler CreateMessageHandler();
    }

    /// <summary>
    /// Sets properties on a message handler before a client uses it; applied by its Key.
    /// </summary>
    public interface IMessageHandlerConfigurator
    {
        string Key { get; }
        void Configure(HttpMessageHandler messageHandler);
    }
}
