/*
 * Picks the registered OAuth token that best fits one service and publishes credentials built from
 * it. Two sources drive it: the registry's available tokens for the service, applied on the
 * watchable thread, and the proxy's service status watcher. Both call UpdateBestMatchingToken,
 * which chooses a token id, replaces the subscription on that token's state, and calls
 * UpdateCredentials. UpdateCredentials publishes to watchableCredentials and, in short-lived mode,
 * writes a present token to the proxy. Every subscription sits in one CompositeDisposable, so
 * Dispose tears them all down.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    internal class OAuthCredentialsSubscription : IOAuthCredentialsSubscription
    {
        /// <summary>
        /// Suffix that goes after a colon to form the id the player uses for a token.
        /// </summary>
        private const string kAppId = "KZ";
        private readonly ohLog.ILog log;
        private readonly string serviceId;
        private readonly IProxyOAuth proxyOAuth;
        private readonly IWatchableThread thread;
        private readonly CompositeDisposable disposables;
        /// <summary>
        /// True selects from the service status list of long-lived tokens. False takes the first
        /// available token and keeps the proxy in step with it.
        /// </summary>
        private readonly bool isLongLived;
        private readonly DisposeHandler disposeHandler;
        private readonly IDisposable serviceStatusSubscription;

        private readonly Watchable<ICredentials> watchableCredentials;
        private readonly IOAuthLoginHandler loginHandler;
        private readonly object lockObj;
        private readonly IOAuthTokenRegistry tokenRegistry;
        private IDisposable tokenStateWatcher;
        private EOAuthTokenState tokenState;
        private IServiceStatus serviceStatus;
        private System.Collections.Generic.IEnumerable<OAuthTokenDetails> availableTokens;
        private IOAuthToken token;

        public OAuthCredentialsSubscription(
            string serviceId,
            ohLog.ILog log,
            IProxyOAuth proxyOAuth,
            IWatchableThread thread,
            IOAuthLoginHandler loginHandler,
            IOAuthTokenRegistry tokenRegistry,
            bool isLongLived)
        {
            this.serviceId = serviceId;
            this.log = log;
            this.proxyOAuth = proxyOAuth;
            this.thread = thread;
            this.loginHandler = loginHandler;
            this.tokenRegistry = tokenRegistry;
            this.isLongLived = isLongLived;
            
            lockObj = new object();
            disposables = new CompositeDisposable();
            disposeHandler = new DisposeHandler();
            disposables.Add(disposeHandler);

            // Holds the default snapshot until the first update publishes real values.
            watchableCredentials = new Watchable<ICredentials>(thread, "credentials", new OAuthCredentials());
            disposables.Add(watchableCredentials);

            tokenState = EOAuthTokenState.NoToken;
            availableTokens = System.Linq.Enumerable.Empty<OAuthTokenDetails>();
            
            var availableTokenSubscription = tokenRegistry
                .AvailableTokens(this.serviceId)
                .Subscribe(tokens =>
                {
                    // Token lists are applied on the watchable thread through disposeHandler.
                    // Passing false means credentials are republished only if the chosen token
                    // changes.
                    thread.ScheduleWhenNotDisposed(disposeHandler, () =>
                    {
                        availableTokens = tokens;
                        this.UpdateBestMatchingToken(false);
                    });
                });
            disposables.Add(availableTokenSubscription);

            serviceStatusSubscription = this.proxyOAuth
                .ServiceStatus
                .CreateWatcher(status =>
                {
                    // Passes true because Enabled comes from the service's visibility, so a status
                    // change must republish even when the token stays the same.
                    serviceStatus = status;
                    this.UpdateBestMatchingToken(true);
                });
            disposables.Add(serviceStatusSubscription);
        }

        private void UpdateBestMatchingToken(bool serviceStatusChanged)
        {
            var bestMatchingTokenId = this.GetBestMatchingTokenID();
            // It counts as a change when a new id differs from the held token's id, or when no
            // token fits but one is held. For example, held "t1" with best "t2" is a change, while
            // best null with no token held is not.
            var hasChanged =
                (bestMatchingTokenId != null && bestMatchingTokenId != this.token?.TokenId) || 
                (bestMatchingTokenId == null && this.token != null);
            if (hasChanged)
            {
                if (this.tokenStateWatcher != null)
                {
                    // CompositeDisposable.Remove also disposes the removed watcher, which stops
                    // updates from the old token.
                    this.disposables.Remove(this.tokenStateWatcher);
                }

                this.tokenStateWatcher = null;

                if (bestMatchingTokenId != null)
                {
                    // Single relies on the chosen id having come from availableTokens. It throws
                    // if two available tokens share that id.
                    var bestMatchingToken = this.tokenRegistry.Observe(
                        this.availableTokens.Single(token => token.TokenId == bestMatchingTokenId));

                    // Pairs each token the registry emits with that token's state stream. Switch
                    // drops the previous token's stream, so only the latest token sets token,
                    // tokenState and the credentials.
                    this.tokenStateWatcher = bestMatchingToken
                        .Select(token => Observable
                            .Return(token)
                            .CombineLatest(
                                token.TokenState.ToObservable(),
                                (_, state) => new { Token = token, State = state }))
                        .Switch()
                        .Subscribe(combo =>
                        {
                            this.token = combo.Token;
                            this.tokenState = combo.State;
                            this.UpdateCredentials();
                        });
                    this.disposables.Add(this.tokenStateWatcher);
                }
                else
                {
                    // With no match the state falls back to NoToken, which UpdateCredentials turns
                    // into an empty username and token id.
                    this.token = null;
                    this.tokenState = EOAuthTokenState.NoToken;
                }
            }

            if (serviceStatusChanged || hasChanged)
            {
                this.UpdateCredentials();
            }
        }

        private string GetBestMatchingTokenID()
        {
            if (!this.isLongLived)
            {
                // Short-lived mode takes the first available token, or null when none is
                // available.
                return System.Linq.Enumerable.FirstOrDefault(this.availableTokens)?.TokenId;
            }

            // Long-lived mode takes this service's long-lived status tokens whose id equals an
            // available token's PlayerTokenId, then strips the colon and app id. For example,
            // "abc:KZ" has length 6 and keeps Substring(0, 6 - 2 - 1) = "abc". The result is null
            // when the status, the services, the tokens or a match are absent. SingleOrDefault
            // throws on duplicate service ids.
            return this.serviceStatus?.Services?
                .SingleOrDefault(s => s.Id == this.serviceId)?
                .Tokens?
                .Where(t => t.IsLongLived)
                .Where(t => this.availableTokens.Any(availableToken => t.Id == PlayerTokenId(availableToken.TokenId)))
                .Select(token => token.Id.Substring(0, token.Id.Length - kAppId.Length - 1))
                .FirstOrDefault();
        }

        /// <summary>
        /// The id the player knows a token by: the token's id followed by ":" and the app id.
        /// </summary>
        private static string PlayerTokenId(string tokenId)
        {
            return tokenId + ":" + kAppId;
        }

        public ECredentialsType Type => ECredentialsType.eOAuth;

        public IWatchable<ICredentials> Credentials => watchableCredentials;

        public Task Clear()
        {
            // With no token there is nothing to clear, so it logs and completes at once.
            if (this.token == null)
            {
                this.log.With("OAuthCredentialsSubscription", nameof(this.Clear)).Write("Clear() called with no token present");
                return Task.CompletedTask;
            }

            var tokenId = this.token.TokenId;

            // Only short-lived tokens are dropped from the registry. Both modes ask the proxy to
            // clear the player-side id.
            if (!this.isLongLived)
            {
                this.tokenRegistry.Remove(this.token.ServiceId, this.token.TokenId);
            }

            return this.proxyOAuth.ClearShortLivedToken(this.serviceId, PlayerTokenId(tokenId));
        }

        public Task<string> GetAccessToken(CancellationToken cancellationToken)
        {
            // Needs a chosen token, because it reads the current token directly.
            return this.token.GetAccessToken(cancellationToken);
        }

        public Task SetLongLivedToken(string tokenId, string refreshToken)
        {
            // Uses the same id form as PlayerTokenId and passes true, where UpdateCredentials
            // passes false for short-lived tokens.
            return this.proxyOAuth.SetToken(this.serviceId, tokenId + ":" + kAppId, refreshToken, true);
        }

        private void UpdateCredentials()
        {
            // Shared fields are read here, so callers must reach this on the watchable thread;
            // Assert checks that.
            this.thread.Assert();

            // A service missing from the status is published as active but neither enabled nor
            // available, with no token details.
            if (this.serviceStatus == null || !this.serviceStatus.Services.Any(x => x.Id == this.serviceId))
            {
                this.watchableCredentials.Update(
                    new OAuthCredentials(
                        true,
                        false,
                        false,
                        EOAuthTokenState.NoToken,
                        string.Empty,
                        string.Empty));
                return;
            }

            var service = this.serviceStatus.Services.Single(x => x.Id == this.serviceId);
            // NoToken is the case where token can be null, so both fields fall back to empty
            // instead of dereferencing it.
            var username = this.tokenState == EOAuthTokenState.NoToken ? string.Empty : this.token.Username;
            var tokenId = this.tokenState == EOAuthTokenState.NoToken ? string.Empty : this.token.TokenId;

            this.watchableCredentials.Update(
                new OAuthCredentials(
                    true,
                    service.Visible,
                    true,
                    tokenState,
                    username,
                    tokenId));

            // Each publish with a present short-lived token writes it to the proxy under its
            // player id. The returned task is not awaited.
            if (this.tokenState == EOAuthTokenState.TokenPresent && !this.isLongLived)
            {
                this.proxyOAuth.SetToken(this.serviceId, this.token.TokenId + ":" + kAppId, this.token.RefreshToken, false);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.disposables.Dispose();
            }
        }
    }
}
