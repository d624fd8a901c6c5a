/*
 * Keeps the tokens of each registered service in one TokenStore per service id and persists them
 * through secure storage. A store loads saved details when it is built and wraps each token in a
 * TokenWatcher keyed by token id. When the token set or any token's refresh token changes, the
 * store writes every token's details to storage and publishes them on AvailableTokens. Calls with
 * a service id that was never registered throw KeyNotFoundException from the dictionary indexer.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Collections.Generic;
using ohLog;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace StreamingService.OAuth
{
	public class OAuthTokenRegistry : IOAuthTokenRegistry
	{
		readonly IOAuthTokenSecureStorage storage;
		readonly CompositeDisposable disposables;
		readonly ILog log;
		readonly IDictionary<string, TokenStore> tokenStores;

		public OAuthTokenRegistry(IOAuthTokenSecureStorage storage, ILog log)
		{
			this.storage = storage;
			this.log = log;

			disposables = new CompositeDisposable();
			tokenStores = new Dictionary<string, TokenStore>();
		}

		public void RegisterService(string serviceId, IOAuthLoginHandler handler, IOAuthTokenFactory factory)
		{
			lock (tokenStores)
			{
				var store = new TokenStore(serviceId, factory, storage, log);	
				// Registering an id again replaces the dictionary entry. The earlier store stays
				// in disposables until the registry is disposed.
				tokenStores[serviceId] = store;
				disposables.Add(store);
			}
		}

		public IObservable<IEnumerable<OAuthTokenDetails>> AvailableTokens(string serviceId)
		{
			return GetStore(serviceId).AvailableTokens;
		}

		public void Register(IOAuthToken token)
		{
			GetStore(token.ServiceId).Register(token);
		}

		public void Remove(string serviceId, string tokenId)
		{
			GetStore(serviceId).Remove(tokenId);
		}

		public void RemoveAll(string serviceId)
		{
			GetStore(serviceId).RemoveAll();
		}

		public bool IsServiceLoggedIn(string serviceId)
		{
			return GetStore(serviceId).IsLoggedIn();
		}

		public IObservable<IOAuthToken> Observe(OAuthTokenDetails token)
		{
			return GetStore(token.ServiceId).Observe(token);
		}

		TokenStore GetStore(string serviceId)
		{
			lock (tokenStores)
			{
				return tokenStores[serviceId];
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				disposables.Dispose();
			}
		}

		class TokenStore : IDisposable
		{
			readonly BehaviorSubject<IEnumerable<OAuthTokenDetails>> availableTokens;
			readonly IOAuthTokenSecureStorage storage;
			readonly string serviceId;
			readonly ILog log;
			readonly IOAuthTokenFactory tokenFactory;
			readonly IDictionary<string, TokenWatcher> tokenWatchers;
			bool disposed;

			public TokenStore(string serviceId, IOAuthTokenFactory tokenFactory, IOAuthTokenSecureStorage storage, ILog log)
			{
				this.serviceId = serviceId;
				this.tokenFactory = tokenFactory;
				this.storage = storage;
				this.log = log;

				tokenWatchers = new Dictionary<string, TokenWatcher>();
				availableTokens = new BehaviorSubject<IEnumerable<OAuthTokenDetails>>(Enumerable.Empty<OAuthTokenDetails>());
				// Loading happens in the constructor, so RegisterService reads storage
				// synchronously and each restored token begins refreshing.
				Load();
			}

		    public IObservable<IEnumerable<OAuthTokenDetails>> AvailableTokens { get { return availableTokens; } }

            public void Register(IOAuthToken token)
			{
				var watcher = GetOrCreate(token.TokenId, () => token);

				// This is a reference comparison. For an existing id, a different instance, such
				// as a new login for the same user, replaces the old one, which UpdateToken
				// disposes.
				if ( watcher.TokenSubject.Value != token )
				{
					watcher.UpdateToken(token);
				}
				
				// The list is persisted and published even when nothing changed.
				OnTokensUpdated();
			}

			public void Remove(string tokenId)
			{
				DoRemove(tokenId);
				OnTokensUpdated();
			}

			public void RemoveAll()
			{
				lock (tokenWatchers)
				{
					// The keys are copied because DoRemove edits the dictionary. Locking the same
					// object again inside DoRemove is allowed because Monitor locks are reentrant.
					foreach (var tokenId in tokenWatchers.Keys.ToArray())
					{
						DoRemove(tokenId);
					}
				}
				OnTokensUpdated();
			}

			public IObservable<IOAuthToken> Observe(OAuthTokenDetails token)
			{
				// An unknown id creates a token from the details and adds a watcher. Because
				// TokenSubject replays, subscribers get the current token at once and later
				// replacements as they happen.
				return GetOrCreate(token.TokenId, () => tokenFactory.Create(token)).TokenSubject;
			}

			public bool IsLoggedIn()
			{
				// Each watcher's state is the last value its subscription delivered. NoToken and
				// TokenExpired count as logged out.
				return tokenWatchers.Any(tw => tw.Value.State == EOAuthTokenState.TokenPresent || tw.Value.State == EOAuthTokenState.TokenRefreshInProgress );
			}

			void DoRemove(string tokenId)
			{
				lock (tokenWatchers)
				{
					TokenWatcher watcher;
					if (tokenWatchers.TryGetValue(tokenId, out watcher))
					{
						// The entry is removed before disposal, so the save triggered by the
						// token's Clear stores only the remaining tokens.
						tokenWatchers.Remove(tokenId);
						watcher.Dispose();
					}
				}
			}

			void Load()
			{
				try
				{
					// The query is lazy and is run by ToArray below. A storage or factory failure
					// stops loading, and the failure is logged, leaving the store empty.
					var result = storage.GetTokens(serviceId).Select(token => tokenFactory.Create(token));

					foreach (var token in result.ToArray())
					{
						Register(token);
					}
				}
				catch (Exception e)
				{
					log?.With("TokenStore", "Load")?.Write("Failed to load token store", e);
				}				
			}

			TokenWatcher GetOrCreate(string tokenId, Func<IOAuthToken> factory)
			{
				lock (tokenWatchers)
				{
					TokenWatcher watcher;
					if (!tokenWatchers.TryGetValue(tokenId, out watcher))
					{
						// The factory runs only when the id is absent, so Observe on a known id
						// creates no extra token.
						watcher = new TokenWatcher(factory(), OnRefreshTokenRenewed);
						tokenWatchers[tokenId] = watcher;
					}
					
					return watcher;
				}
			}

			void OnTokensUpdated()
			{
				if (disposed)
				{
					return;
				}
				var tokens = tokenWatchers.Values.Select(tw => new OAuthTokenDetails(tw.Token)).ToArray();
				storage.SetTokens(serviceId, tokens);

				availableTokens.OnNext(tokens);
			}

			void OnRefreshTokenRenewed(IOAuthToken token)
			{
				OnTokensUpdated();
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					// Removing every token clears each one; the saved logins stay in storage for
					// the next start.
					disposed = true;
					RemoveAll();
				}
			}

            class TokenWatcher : IDisposable
            {
                readonly Action<IOAuthToken> onRefreshTokenRenewed;
                readonly BehaviorSubject<IOAuthToken> tokenSubject;

                IDisposable refreshTokenSubscription;
                IDisposable stateSubscription;
                EOAuthTokenState state;

                public TokenWatcher(IOAuthToken token, Action<IOAuthToken> onRefreshTokenRenewed)
                {
                    this.onRefreshTokenRenewed = onRefreshTokenRenewed;
                    this.tokenSubject = new BehaviorSubject<IOAuthToken>(token);
                    // The refresh-token subject replays its value on subscribe, so this fires once
                    // immediately. During GetOrCreate that happens before the watcher is in the
                    // dictionary, so the save it triggers leaves this token out until the caller
                    // saves again.
                    this.refreshTokenSubscription = token.RefreshTokenSubject.Subscribe(_ => onRefreshTokenRenewed(token));
                    // The state field keeps the last value TokenState delivered.
                    this.stateSubscription = token.TokenState.ToObservable().Subscribe(s => state = s);
                }

                public BehaviorSubject<IOAuthToken> TokenSubject { get { return tokenSubject; } }
                public IOAuthToken Token { get { return tokenSubject.Value; } }

                public EOAuthTokenState State { get { return state; } }

                public void UpdateToken(IOAuthToken newToken)
                {
                    var oldToken = tokenSubject.Value;
                    // Subscribing to the new token replays at once while tokenSubject still holds
                    // the old token. Register's later OnTokensUpdated is what saves the new one.
                    refreshTokenSubscription?.Dispose();
                    refreshTokenSubscription = newToken.RefreshTokenSubject.Subscribe(_ => onRefreshTokenRenewed(newToken));
                    stateSubscription?.Dispose();
                    stateSubscription = newToken.TokenState.ToObservable().Subscribe(s => state = s);
                    tokenSubject.OnNext(newToken);
                    // The old token is disposed, not cleared, so no empty refresh token is
                    // published for it.
                    oldToken.Dispose();
                }

                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }

                protected virtual void Dispose(bool disposing)
                {
                    if (disposing)
                    {
                        // Clear publishes an empty refresh token while this watcher's subscription
                        // is still live, which makes the store save its remaining tokens.
                        tokenSubject.Value?.Clear();
                        tokenSubject.Dispose();
                        refreshTokenSubscription?.Dispose();
                        refreshTokenSubscription = null;
                        stateSubscription?.Dispose();
                        stateSubscription = null;
                    }
                }
            }
		}
	}
}
