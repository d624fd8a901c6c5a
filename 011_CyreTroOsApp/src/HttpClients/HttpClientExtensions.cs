/*
 * Defines the string keys used to look up handler configurators, and two configurators that report
 * those keys; the NoRedirect configurator turns off automatic redirect following on the handler it
 * is given.
 */
using System.Net.Http;
using System;

namespace CyreTro.Os.App.HttpClients
{
    public static class Configurators
    {
        /// <summary>
        /// Each key's value is its own field name, e.g. "NoRedirect".
        /// </summary>
        public static string NoRedirect = nameof(NoRedirect);
        public static string NoCache = nameof(NoCache);
    }

    public class DefaultNoRedirectConfigurator : IMessageHandlerConfigurator
    {
        public string Key => Configurators.NoRedirect;

        public void Configure( HttpMessageHandler messageHandler )
        {
            // Only HttpClientHandler exposes AllowAutoRedirect here, so any other handler type is
            // rejected with ArgumentException instead of being returned with redirects still
            // enabled.
            if(messageHandler is HttpClientHandler _clientHandler)
            {
                _clientHandler.AllowAutoRedirect = false;
            }
            else
            {
                throw new ArgumentException("MessageHandler was not of the type: HttpClientHandler." +
                    "If you are using a platform handler you must construct and register your own implementation.", nameof(messageHandler));
            }
        }
    }

    public class DefaultNoCacheConfigurator : IMessageHandlerConfigurator
    {
        public string Key => Configurators.NoCache;

        public void Configure( HttpMessageHandler messageHandler )
        {
        }
    }
}
