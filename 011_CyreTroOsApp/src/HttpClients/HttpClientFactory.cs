using System;
using System.Collections.Generic;
using System.Net.Http;

namespace CyreTro.Os.App.HttpClients
{
    /// <summary>
    /// Named configurators are registered once by key and applied by name to each new handler, in
    /// the order the keys are given.
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        private readonly Dictionary< string, IMessageHandlerConfigurator> configurators;

        public HttpClientFactory( IMessageHandlerFactory messageHandlerFactory )
        {
            if(messageHandlerFactory == null)
                throw new ArgumentNullException( nameof(messageHandlerFactory), 
                    "HandlerFactory can't be null. If no platform specific implementation is required then use the DefaultMessageHandlerFactory class");

            configurators = new Dictionary<string, IMessageHandlerConfigurator>();
            MessageHandlerFactory = messageHandlerFactory;
        }

        public IMessageHandlerFactory MessageHandlerFactory { get; private set; }
        public IReadOnlyDictionary<string, IMessageHandlerConfigurator> Configurators => configurators;

        /// <summary>
        /// A little like HttpMessageHandlerFactory.Register.
        /// A MessageHandlerConfigurator is a merthod that takes a msg handler and sets properties on it (before its used by the HttpClient)
        /// The client then creates clients with names of these configurators which then applies them to the client 
        /// created by its provided handler
        /// </summary>
        /// <param name="newConfigurator">Configurator.</param>
        /// <exception cref="ArgumentNullException">if the configurator supplied is null.</exception>
        /// <exception cref="ArgumentException">if the configurator has a null key.</exception>
        /// <exception cref="InvalidOperationException">if there is already a configurator on this public client with the same key.</exception>
        public void RegisterConfigurator( IMessageHandlerConfigurator newConfigurator )
        {
            if (newConfigurator == null)
                throw new ArgumentNullException( nameof(newConfigurator), "Configurator can't be null");

            // Empty keys are rejected as well as null ones.
            if (string.IsNullOrEmpty(newConfigurator.Key)) 
                throw new ArgumentException("Configurator's key can't be null.");

            if (configurators.ContainsKey( newConfigurator.Key ))
                throw new InvalidOperationException("A configurator with the same key has already been added");

            configurators.Add( newConfigurator.Key, newConfigurator );
        }

        public void ClearConfigurators()
        {
            configurators.Clear();
        }

        /// <summary>
        /// Creates the http client using the MessageHanlderFactory. No Message Handlers are configured unless they're registered to true
        /// </summary>
        /// <returns>The client.</returns>
        public HttpClient CreateClient()
        {
            // Creates a client with no configurators applied.
            return CreateClient( new string[0] );
        }

        /// <summary>
        /// Creates the http client.
        /// The Client will have all keys provided registered to true to start with
        /// </summary>
        /// <param name="configuratorsToApply">the keys of the configurators that should be applied to this client.  
        /// These must have been registered beforehand using RegisterConfigurator</param>
        /// <returns>A new Client Instance.</returns>
        public HttpClient CreateClient(
            IEnumerable<string> configuratorsToApply = null )
        {
            var handler = MessageHandlerFactory.CreateMessageHandler();

            if(handler == null)
                throw new InvalidOperationException("MessageHandler returned a null handler.");

            if (configuratorsToApply != null)
            {
                foreach (var key in configuratorsToApply)
                {
                    // An unknown key throws before any client is created. Configurators applied
                    // earlier for that call have already changed the handler, which is then not
                    // disposed.
                    if( !configurators.ContainsKey( key ) )
                        throw new InvalidOperationException( $"A configurator for the given key ({key}) has not been added to the HttpClient factory. Please ensure you have registered an implementation for this key using RegisterConfigurator()");
                    configurators[ key ].Configure( handler );
                }
            }
            // The client owns the handler and disposes it along with itself.
            return new HttpClient( handler, disposeHandler: true );
        }
    }
}
