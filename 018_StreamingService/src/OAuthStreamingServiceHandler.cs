/*
 * Turns an OAuth credentials subscription into observable login state, an enabled flag and a
 * username, and passes login steps to a per-service IOAuthLogin. Each subscription update sets
 * currentSubscription and starts a watcher on its credentials. Each credentials change is then
 * mapped to state through fixed checks in order: Active, Available, Enabled, then token state.
 * Logout, SetLongLivedToken and CreateEndpoint assert that a subscription is present, and
 * CreateEndpoint also needs credentials. CreateEndpoint wraps the callback-based endpoint factory
 * in a Task. Dispose cancels the token source, which makes later subscription updates return
 * early, and then releases watchers and subjects.
 */
using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.Os.App;
using StreamingService.OAuth;

namespace StreamingService
{
    internal class OAuthStreamingServiceHandler : 
        IOAuthHandlerInternal
    { 
        private readonly ohLog.ILog log;
        private readonly string serviceId;
        private readonly IOAuthLogin oauthLogin;
        private readonly IDisposable subscriptionWatcher;
        private readonly IDisposable verboseLoggingWatcher;
        private readonly BehaviorSubject<EOAuthLoginState> observableState;
        private readonly BehaviorSubject<bool> observableEnabled;
        private readonly BehaviorSubject<string> observableUsername; 
        private readonly OAuthBackedEndpointFactory endpointFactory;
        private readonly CancellationTokenSource cancellationTokenSource;

        private IDisposable credentialsWatcher;

        private bool VerboseLogging { get; set; }
        private IOAuthCredentials currentCredentials;
        private IOAuthCredentialsSubscription currentSubscription;

        public OAuthStreamingServiceHandler(ohLog.ILog log,
                                            string serviceId,
                                            IOAuthFactory oauthFactory,
                                            IObservable<bool> verboseLogging,
                                            OAuthBackedEndpointFactory endpointFactory,
                                            IObservable<IOAuthCredentialsSubscription> subscription)
        {
            this.log = log;
            this.serviceId = serviceId; 
            this.endpointFactory = endpointFactory;

            // A login object is created only when the factory reports the service as supported;
            // otherwise oauthLogin stays null.
            oauthLogin = oauthFactory.IsServiceSupported(this.serviceId) ? oauthFactory.CreateLogin(this.serviceId) : null;
            cancellationTokenSource = new CancellationTokenSource();

            observableEnabled = new BehaviorSubject<bool>(false);
            observableUsername = new BehaviorSubject<string>(string.Empty);
            // Until the first credentials arrive, subscribers see NoToken, disabled and an empty
            // username.
            observableState = new BehaviorSubject<EOAuthLoginState>(EOAuthLoginState.NoToken);

            subscriptionWatcher = subscription.Subscribe(OnSubscriptionChanged);
            // The verbose-logging stream is optional; without it VerboseLogging keeps its default
            // of false.
            if (verboseLogging != null)
            {
                verboseLoggingWatcher = verboseLogging.Subscribe(v =>
                {
                    VerboseLogging = v;
                });
            }
        }

        public IObservable<EOAuthLoginState> State => observableState;
        public IObservable<string> CurrentUsername => observableUsername; 

        public System.Collections.Generic.IEnumerable<string> CookieDomains => oauthLogin.CookieDomains;
        public string GetLoginUrl()
        {
            return oauthLogin.GetLoginUrl();
        }

        public Task<LimitedInputFlowDetails> BeginLimitedInputFlow()
        {
            return oauthLogin.BeginLimitedInputFlow();
        }

        public RedirectUrlDetails TryParseRedirectUrl(Uri uri)
        {
            return oauthLogin.TryParseRedirectUrl(uri);
        }

        public Task Logout()
        {
            Do.Assert(currentSubscription != null, "Subscription unavailable.");
            return currentSubscription.Clear();
        }

        public Task SetLongLivedToken(string tokenId, string refreshToken)
        {
            Do.Assert(currentSubscription != null, "Subscription unavailable.");
            return currentSubscription.SetLongLivedToken(tokenId, refreshToken);
        }

        // IServiceEnabledWatcher public interface
        public IObservable<bool> EnabledState => observableEnabled;

        public Task Enable()
        {
            // Fails through a faulted task rather than a synchronous throw, so callers see the
            // NotSupportedException only when they await.
            return Task.FromException(new NotSupportedException($"Enabling service is not supported with OAuth."));
        }

        // IStreamingServiceEndpointFactory public interface
        public Task<IProxyMediaEndpoint> CreateEndpoint(CancellationToken cancellationToken)
        {
            Do.Assert(currentCredentials != null, "Attempting to create an endpoint without credentials.");
            Do.Assert(currentSubscription != null, "Attempting to create an endpoint with no subscription.");

            // Adapts the factory's success and error callbacks into a Task that the caller can
            // await.
            var tcs = new TaskCompletionSource<CyreTro.Os.App.IProxyMediaEndpoint>();

            // Cancellation, success and failure all use TrySet*, so whichever happens first
            // decides the task's outcome and the later ones are ignored.
            var cancellationWatcher = cancellationToken.Register(() => tcs.TrySetCanceled());

            endpointFactory(currentCredentials, currentSubscription, cancellationToken,
                            ep => tcs.TrySetResult(ep),
                            ex => tcs.TrySetException(ex));

            // Releases the cancellation registration once the task finishes in any way, so the
            // token holds no callback into this task.
            tcs.Task.ContinueWith(_ => cancellationWatcher.Dispose());
            return tcs.Task;
        }

        // OAuthStreamingServiceHandler specific handlers
        private void OnSubscriptionChanged(IOAuthCredentialsSubscription subscription)
        {
            // The old credentials watcher is released before the cancellation check, so a late
            // update after Dispose still leaves no watcher behind.
            credentialsWatcher?.Dispose();
            credentialsWatcher = null;

            if (cancellationTokenSource.IsCancellationRequested) return;

            currentSubscription = subscription;

            // Losing the subscription is shown as Waiting, disabled and no username, the same as
            // inactive credentials.
            if (currentSubscription == null)
            {
                observableState.OnNext(EOAuthLoginState.Waiting);
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                return;
            }

            // Credentials are reached through the base ICredentialsSubscription view of the OAuth
            // subscription.
            credentialsWatcher = ((ICredentialsSubscription)currentSubscription).Credentials.CreateWatcher(OnCredentialsChanged);
        }

        private void OnCredentialsChanged(ICredentials credentials)
        {
            Do.Assert(credentials is IOAuthCredentials, "Invalid type of credentials.");
            currentCredentials = credentials as IOAuthCredentials;

            LogCredentials(currentCredentials);

            // Checks run in order. Inactive gives Waiting, unavailable gives NotSupported, and
            // disabled gives Waiting. Example: Active, Available and Enabled all true with
            // TokenRefreshInProgress gives enabled true, the username, then LoggedIn.
            if (!currentCredentials.Active)
            {
                observableState.OnNext(EOAuthLoginState.Waiting);
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                return;
            }

            if (!currentCredentials.Available)
            {
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                observableState.OnNext(EOAuthLoginState.NotSupported);
                return;
            }

            if (!currentCredentials.Enabled)
            {
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                observableState.OnNext(EOAuthLoginState.Waiting);
                return;
            }

            observableEnabled.OnNext(true);
            observableUsername.OnNext(currentCredentials.Username);
            // A refresh in progress still counts as LoggedIn. A TokenState not listed here leaves
            // the previous login state in place, although enabled and the username have already
            // been updated.
            switch (currentCredentials.TokenState)
            {
                case EOAuthTokenState.NoToken:
                    observableState.OnNext(EOAuthLoginState.NoToken);
                    return;
                case EOAuthTokenState.TokenExpired:
                    observableState.OnNext(EOAuthLoginState.TokenExpired);
                    return;
                case EOAuthTokenState.TokenRefreshInProgress:
                case EOAuthTokenState.TokenPresent:
                    observableState.OnNext(EOAuthLoginState.LoggedIn);
                    return;
            }
        }

        private void LogCredentials(IOAuthCredentials credentials)
        {
            // The log line records all the flags that drive the state mapping, plus the username.
            var logMsg = $"credentials: Active:{credentials.Active}, Available:{credentials.Available}, Enabled:{credentials.Enabled}, TokenState:{credentials.TokenState}, Username:{credentials.Username}";
            log.With(nameof(OAuthStreamingServiceHandler), nameof(LogCredentials)).Write(logMsg);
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
                // Cancelling first makes any later OnSubscriptionChanged call return before it can
                // touch state. The subjects are disposed last, after every watcher that feeds them
                // has been released.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();

                subscriptionWatcher.Dispose();
                verboseLoggingWatcher?.Dispose();

                credentialsWatcher?.Dispose();
                credentialsWatcher = null;

                observableState.Dispose();
                observableEnabled.Dispose();
                observableUsername.Dispose();
            }
        }
    }
}
