/*
 * Keeps one login handler and one token factory per service id and hands them out when building
 * credential subscriptions and logins. AddService must run for a service before any lookup, and
 * lookups for unknown ids throw. One lock on loginHandlers guards both dictionaries. Inside that
 * lock, AddService also registers the pair with the shared token registry.
 */
using System;
using System.Collections.Generic;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    public class OAuthFactory : IOAuthFactory
    {
        private readonly ohLog.ILog log;
        private readonly IWatchableThread thread;
        private readonly IOAuthTokenRegistry tokenRegistry;
        /// <summary>
        /// Passed to each credentials subscription as its long-lived flag.
        /// </summary>
        private readonly bool isMultiUser;
        private readonly IDictionary<string, IOAuthLoginHandler> loginHandlers;
        private readonly IDictionary<string, IOAuthTokenFactory> tokenFactories;

        public OAuthFactory(ohLog.ILog log, IWatchableThread thread, IOAuthTokenRegistry tokenRegistry, bool isMultiUser)
        {
            this.log = log;
            this.thread = thread;
            this.tokenRegistry = tokenRegistry;
            this.isMultiUser = isMultiUser;
            this.loginHandlers = new Dictionary<string, IOAuthLoginHandler>();
            this.tokenFactories = new Dictionary<string, IOAuthTokenFactory>();
        }

        public void AddService(string serviceId, IOAuthLoginHandler handler)
        {
            lock (this.loginHandlers)
            {
                // The check runs before anything is added, so a duplicate id leaves both
                // dictionaries and the registry untouched.
                if (this.loginHandlers.ContainsKey(serviceId) || this.tokenFactories.ContainsKey(serviceId))
                {
                    throw new InvalidOperationException("Service has already been registered");
                }
                
                this.loginHandlers.Add(serviceId, handler);

                var factory = new OAuthTokenFactory(serviceId, this.log, this.thread, handler);
                this.tokenFactories.Add(serviceId, factory);

                // Registered inside the lock so the registry and the dictionaries change together.
                this.tokenRegistry.RegisterService(serviceId, handler, factory);
            }
        }

        public bool IsServiceSupported(string serviceId)
        {
            lock (this.loginHandlers)
            {
                return this.loginHandlers.ContainsKey(serviceId);
            }
        }
        
        /// <summary>
        /// Throws through GetHandler if serviceId was never added.
        /// </summary>
        public ICredentialsSubscription CreateCredentialsSubscription(string serviceId, IProxyOAuth proxyOAuth)
        {
            return new OAuthCredentialsSubscription(
                serviceId, 
                this.log, 
                proxyOAuth, 
                this.thread, 
                this.GetHandler(serviceId), 
                this.tokenRegistry,
                this.isMultiUser);
        }

        public IOAuthLogin CreateLogin(string serviceId)
        {
            return new OAuthLogin(
                serviceId, 
                this.GetFactory(serviceId), 
                this.GetHandler(serviceId), 
                this.log,
                token =>
                {
                    // A finished login's token goes into the shared registry, the same one
                    // subscriptions read their available tokens from.
                    this.tokenRegistry.Register(token);
                });
        }

        private IOAuthLoginHandler GetHandler(string serviceId)
        {
            // Reads under the same lock that AddService writes under.
            lock (this.loginHandlers)
            {
                if (!this.loginHandlers.TryGetValue(serviceId, out var handler))
                {
                    throw new Exception("Unable to get handler. Service doesn't exist.");                
                }
                return handler;
            }
        }
        
        /// <summary>
        /// AddService fills both maps together, so for an unknown id both lookups fail with a plain
        /// Exception.
        /// </summary>
        private IOAuthTokenFactory GetFactory(string serviceId)
        {
            lock (this.loginHandlers)
            {
                if (!this.tokenFactories.TryGetValue(serviceId, out var factory))
                {
                    throw new Exception("Unable to get token factory. Service doesn't exist.");                
                }
                return factory;
            }
        }
    }
}
