/*
 * Creates HttpClientHandler instances with GZip and Deflate decompression turned on where the
 * handler supports it, then hands each one to an optional configurator so callers can change any
 * setting before the handler is used.
 */
using System;
using System.Net;
using System.Net.Http;

namespace CyreTro.Os.App.HttpClients
{
    public class DefaultMessageHandlerFactory : IMessageHandlerFactory
    {
        protected Action<HttpMessageHandler> MessageHandlerConfigurator { get; }

        public DefaultMessageHandlerFactory( Action<HttpMessageHandler> configurator = null )
        {
            MessageHandlerConfigurator = configurator;
        }

        public virtual HttpMessageHandler CreateMessageHandler()
        {
            var handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            // Runs after the defaults, so a configurator can override them, including the
            // decompression setting; with no configurator the handler is returned as built.
            MessageHandlerConfigurator?.Invoke(handler);
            return handler;
        }
    }
}
