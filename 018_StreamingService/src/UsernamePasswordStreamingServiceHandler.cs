/*
 * Drives username-and-password login for a streaming service on top of a credentials subscription
 * that arrives through an observable. For each subscription it watches the credentials, and
 * OnCredentialsChanged maps every update onto three BehaviorSubjects (enabled flag, username and
 * login state), which replay their latest value to new subscribers. Login stores the entered
 * details, can verify them first, then sets them on the subscription, logs in and calls the
 * success callback. The LoggedIn state itself comes later from a credentials update, and a
 * five-second timer reports LoginError if an update lacks a user token and nothing follows it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;

namespace StreamingService
{
    internal class UsernamePasswordStreamingServiceHandler : IUsernamePasswordHandlerInternal
    {
        private const string kNoSubscription = "No active subscription";
        /// <summary>
        /// How long an update with username and password but no user token may go without a further
        /// update before LoginError is reported.
        /// </summary>
        private static readonly TimeSpan kLoginTimeout = TimeSpan.FromMilliseconds(5000.0);

        private readonly ILog log;
        private readonly SafeTimer loginTimeout;
        private readonly IDisposable subscriptionWatcher;
        private readonly Func<string, Task> onSuccessfulLogin;
        private readonly Func<string, Task> onSuccessfulLogout;
        private readonly IDisposable verboseLoggingSubscription;
        private readonly BehaviorSubject<bool> observableEnabled;
        private readonly ICredentialsVerifier credentialsVerifier;
        private readonly BehaviorSubject<string> observableUsername;
        private readonly Func<string, string> obfuscateDSCredentialData;
        private readonly UsernamePasswordBackedEndpointFactory endpointFactory;
        private readonly BehaviorSubject<EUsernamePasswordLoginState> observableState;

        /// <summary>
        /// Details from the last Login call. OnCredentialsChanged uses them to log in again when
        /// the system reports no username or password, and Logout clears them to stop that.
        /// </summary>
        private string setUsername;
        private string setPassword;
        private IDisposable currentSubscriptionWatcher;
        private IPasswordCredentials currentCredentials;
        private ICredentialsServiceSubscription currentSubscription;

        public UsernamePasswordStreamingServiceHandler(ILog log,
                                                       ICredentialsVerifier credentialsVerifier,
                                                       IObservable<bool> observableVerboseLogging,
                                                       UsernamePasswordBackedEndpointFactory endpointFactory,
                                                       Func<string, string> obfuscateDSCredentialData,
                                                       Func<string, Task> onSuccessfulLogin,
                                                       Func<string, Task> onSuccessfulLogout,
                                                       IObservable<ICredentialsServiceSubscription> observableCredentialsServiceSubscription)
        {
            this.log = log;
            this.endpointFactory = endpointFactory;
            this.credentialsVerifier = credentialsVerifier;
            this.obfuscateDSCredentialData = obfuscateDSCredentialData;
            this.onSuccessfulLogin = onSuccessfulLogin;
            this.onSuccessfulLogout = onSuccessfulLogout;
            this.loginTimeout = new SafeTimer(OnLoginTimedOut);

            // The subjects must exist before subscribing below, because the source may call
            // OnCredentialsSubscriptionChanged during Subscribe, and that handler writes to them.
            observableEnabled = new BehaviorSubject<bool>(false);
            observableUsername = new BehaviorSubject<string>(string.Empty);
            observableState = new BehaviorSubject<EUsernamePasswordLoginState>(EUsernamePasswordLoginState.Waiting);

            subscriptionWatcher = observableCredentialsServiceSubscription.Subscribe(OnCredentialsSubscriptionChanged);

            // Without a verbose logging source, VerboseLogging stays false and LogTrace writes
            // nothing.
            if (observableVerboseLogging != null)
                verboseLoggingSubscription = observableVerboseLogging.Subscribe(x => VerboseLogging = x);
        }

        public IObservable<string> CurrentUsername { get { return observableUsername; } }

        public IObservable<EUsernamePasswordLoginState> State { get { return observableState; } }

        public Task<bool> Login(string username, string password, bool verifyFirst = true)
        {
            Do.Assert(currentSubscription != null, kNoSubscription);

            setUsername = username;
            setPassword = password;
            // LoggingIn is published before any verification, and every failure path below later
            // replaces it with InvalidDetails or LoginError.
            observableState.OnNext(EUsernamePasswordLoginState.LoggingIn);
            if (verifyFirst)
            {
                // ContinueWith yields a task of a task, and Unwrap flattens it so the caller gets
                // the inner Task<bool>. A false verifier result goes to
                // OnInvalidCredentialsVerified and yields false.
                return Verify(username, password)
                    .ContinueWith(t =>
                    {
                        // A faulted or cancelled verification returns false and reports LoginError.
                        if (t.IsFaulted || t.IsCanceled)
                        {
                            observableState.OnNext(EUsernamePasswordLoginState.LoginError);
                            if (t.IsFaulted)
                                log.With(nameof(UsernamePasswordStreamingServiceHandler), nameof(Login)).Write("Failed to verify credentials for service.", t.Exception.GetBaseException());
                            else
                                log.With(nameof(UsernamePasswordStreamingServiceHandler), nameof(Login)).Write("Failed to verify credentials for service.");
                            return Task.FromResult(false);
                        }

                        if (!t.Result)
                            return OnInvalidCredentialsVerified();

                        return OnValidCredentialsVerified(username, password);
                    }).Unwrap();
            }

            // With verifyFirst false the details go straight to the subscription. A true result
            // means Set, Login and onSuccessfulLogin completed, not that the state is already
            // LoggedIn.
            return OnValidCredentialsVerified(username, password);
        }

        public Task Relogin()
        {
            Do.Assert(currentSubscription != null, kNoSubscription);

            return currentSubscription.ReLogin();
        }

        public Task Logout()
        {
            Do.Assert(currentSubscription != null, kNoSubscription);

            // The username is captured before anything is cleared so the logout callback still
            // receives it, with Unknown when no credentials were ever received.
            var currentUsername = currentCredentials?.Username ?? "Unknown";
            // Clearing the stored details stops OnCredentialsChanged from logging in again once
            // the subscription reports no username.
            setUsername = string.Empty;
            setPassword = string.Empty;

            // onSuccessfulLogout runs only if Clear completes successfully. If Clear faults or is
            // cancelled, the continuation is skipped and the returned task ends cancelled.
            return currentSubscription.Clear()
                .ContinueWith(_ => onSuccessfulLogout(currentUsername), TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted)
                .Unwrap();
        }

        public Task<bool> Verify(string username, string password)
        {
            // Whitespace counts as missing, so Verify("user", "  ") returns false without calling
            // the verifier.
            var hasUsername = !string.IsNullOrWhiteSpace(username);
            var hasPassword = !string.IsNullOrWhiteSpace(password);

            if (!hasUsername || !hasPassword)
            {
                LogTrace(nameof(Verify), "Username or Password is empty.");
                return Task.FromResult(false);
            }

            return credentialsVerifier.Verify(username, password);
        }

        public IObservable<bool> EnabledState { get { return observableEnabled; } }

        public Task Enable()
        {
            Do.Assert(currentSubscription != null, kNoSubscription);

            // EnabledState does not change here; it follows the next credentials update.
            return currentSubscription.SetEnabled(true);
        }

        public Task<IProxyMediaEndpoint> CreateEndpoint(CancellationToken cancellationToken)
        {
            Do.Assert(currentCredentials != null, "Attempting to create endpoint without any credentials.");
            Do.Assert(currentSubscription != null, "Atetmpting to create endpoint without a subscription.");

            // The factory reports through callbacks, which this completion source turns into a
            // task. Because TrySet is used, the first of success, error or cancellation wins and
            // later reports are ignored.
            var tcs = new TaskCompletionSource<IProxyMediaEndpoint>();
            // If the token is already cancelled, Register runs the callback at once, so the task
            // is cancelled before the factory is even called.
            var cancellationWatcher = cancellationToken.Register(() => tcs.TrySetCanceled());

            endpointFactory(currentCredentials,
                            currentSubscription,
                            cancellationToken,
                            ep => tcs.TrySetResult(ep),
                            ex => tcs.TrySetException(ex));

            // The token registration is released once the task finishes in any way.
            tcs.Task.ContinueWith(_ => cancellationWatcher.Dispose());

            return tcs.Task;
        }

        private bool VerboseLogging { get; set; }

        private void OnCredentialsSubscriptionChanged(ICredentialsServiceSubscription incomingSubscription)
        {
            // The previous subscription's watcher is disposed first so its updates no longer reach
            // this handler.
            currentSubscriptionWatcher?.Dispose();
            currentSubscriptionWatcher = null;

            currentSubscription = incomingSubscription;
            // A null subscription resets the three subjects to their initial values: Waiting,
            // false and empty.
            if (incomingSubscription == null)
            {
                observableState.OnNext(EUsernamePasswordLoginState.Waiting);
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                return;
            }

            currentSubscriptionWatcher = currentSubscription.Credentials.CreateWatcher(OnCredentialsChanged);
        }

        private void OnCredentialsChanged(ICredentials credentials)
        {
            currentCredentials = credentials as IPasswordCredentials;
            if (currentCredentials == null)
                throw new Exception("Invalid credentials type given to us.");

            // Any update cancels a pending login timeout. The timer is armed again below only if
            // this update also lacks a user token.
            loginTimeout.Cancel();

            LogCredentials(currentCredentials);

            // Checks run in the order Active, Available, Enabled, and the first that fails decides
            // the state. NotSupported is reported only for an active but unavailable service.
            if (!currentCredentials.Active)
            {
                observableState.OnNext(EUsernamePasswordLoginState.Waiting);
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                return;
            }

            if (!currentCredentials.Available)
            {
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                observableState.OnNext(EUsernamePasswordLoginState.NotSupported);
                return;
            }

            if (!currentCredentials.Enabled)
            {
                observableEnabled.OnNext(false);
                observableUsername.OnNext(string.Empty);
                observableState.OnNext(EUsernamePasswordLoginState.Waiting);
                return;
            }

            observableEnabled.OnNext(true);

            var hasUsername = !string.IsNullOrEmpty(currentCredentials.Username);
            // Password is a flag here, not the password text.
            var hasPassword = currentCredentials.Password;
            var hasStatus = !string.IsNullOrEmpty(currentCredentials.Status);
            var hasUserToken = !string.IsNullOrEmpty(currentCredentials.Data);

            observableUsername.OnNext(currentCredentials.Username);

            // With username and password present, no status and a user token gives LoggedIn. No
            // status and no token arms the timer and reports Waiting; if no update follows within
            // 5000 ms, OnLoginTimedOut reports LoginError. Any status is classed by
            // IsInvalidLogin.
            if (hasUsername && hasPassword)
            {
                if (!hasStatus)
                {
                    if (hasUserToken)
                    {
                        observableState.OnNext(EUsernamePasswordLoginState.LoggedIn);
                    }
                    else
                    {
                        loginTimeout.FireIn(kLoginTimeout);
                        observableState.OnNext(EUsernamePasswordLoginState.Waiting);

                        log.With(nameof(UsernamePasswordStreamingServiceHandler), nameof(OnCredentialsChanged)).Write("Credentials object has no user token. Waiting for further updates...");
                    }
                }
                else
                {
                    if (IsInvalidLogin(currentCredentials.Status))
                        observableState.OnNext(EUsernamePasswordLoginState.InvalidDetails);
                    else
                        observableState.OnNext(EUsernamePasswordLoginState.LoginError);
                }
            }
            else
            {
                // Without them, details kept from the last Login are sent again without
                // verification. The returned task is discarded because Login reports its own
                // failures through the state.
                var hasLastFailedUsername = !string.IsNullOrEmpty(setUsername);
                var hasLastFailedPassword = !string.IsNullOrEmpty(setPassword);
                if (hasLastFailedUsername && hasLastFailedPassword)
                {
                    observableState.OnNext(EUsernamePasswordLoginState.LoggingIn);
                    var _ = Login(setUsername, setPassword, verifyFirst: false);
                }
                else
                {
                    observableState.OnNext(EUsernamePasswordLoginState.NoDetails);
                }
            }
        }

        private bool IsInvalidLogin(string status)
        {
            LogTrace(nameof(IsInvalidLogin), $"Checking status for invalid login: {status}");

            if (string.IsNullOrEmpty(status))
                return false;

            // A status starting with a brace is read as JSON. The code field takes precedence over
            // status, and only a value from 400 to 499 counts, so {"code":401} gives true,
            // {"status":503} false, and JSON with neither field false.
            if (status.Trim().StartsWith("{"))
            {
                try
                {
                    var value = 0;
                    var json = JObject.Parse(status);
                    if (json.ContainsKey("code"))
                        value = json.Value<int>("code");
                    else if (json.ContainsKey("status"))
                        value = json.Value<int>("status");

                    return value >= 400 && value < 500;
                }
                catch
                {
                    // Malformed JSON or a non-integer field lands here and falls back to the text
                    // check.
                    LogTrace(nameof(IsInvalidLogin), "Failed to parse status. Reverting back to string checking.");
                    return ParseInvalidLoginFromRawString(status);
                }
            }
            else
            {
                return ParseInvalidLoginFromRawString(status);
            }
        }

        private bool ParseInvalidLoginFromRawString(string status)
        {
            // The match ignores case, so "Login Error" in any casing counts as invalid details.
            return status.ToLowerInvariant().Contains("login error");
        }

        private void OnLoginTimedOut()
        {
            // Reached only when the timer armed in OnCredentialsChanged is not cancelled by a
            // later update within kLoginTimeout.
            observableState.OnNext(EUsernamePasswordLoginState.LoginError);
            log.With(nameof(UsernamePasswordStreamingServiceHandler), nameof(OnLoginTimedOut)).Write("Waited for update from system after a login. Reporting login error.");
        }

        private void LogCredentials(IPasswordCredentials credentials)
        {
            // Written on every update, whatever VerboseLogging is. Data passes through the
            // function given to the constructor before formatting, while the other fields are
            // written as received.
            var formattedCredentials = string.Format("credentials: Active:{0}, Available:{1}, Data:{2}, Enabled:{3}, Password:{4}, Status:{5}, Username:{6}",
                                                     credentials.Active,
                                                     credentials.Available,
                                                     obfuscateDSCredentialData(credentials.Data),
                                                     credentials.Enabled,
                                                     credentials.Password,
                                                     credentials.Status,
                                                     credentials.Username);

            log.With(nameof(UsernamePasswordStreamingServiceHandler), nameof(LogCredentials)).Write(formattedCredentials);
        }

        /// <summary>
        /// Both overloads write only while VerboseLogging is true.
        /// </summary>
        private void LogTrace(string caller, string mesasge)
        {
            if (VerboseLogging)
                log.With(nameof(UsernamePasswordStreamingServiceHandler), caller).Write(mesasge);
        }

        private void LogTrace(string caller, string message, Exception ex)
        {
            if (VerboseLogging)
                log.With(nameof(UsernamePasswordStreamingServiceHandler), caller).Write(message, ex);
        }

        private Task<bool> OnInvalidCredentialsVerified()
        {
            observableState.OnNext(EUsernamePasswordLoginState.InvalidDetails);
            return Task.FromResult(false);
        }

        private async Task<bool> OnValidCredentialsVerified(string username, string password)
        {
            // The steps run in order and the first exception skips the rest. For example, if Login
            // throws after Set succeeded, onSuccessfulLogin is not called. Any failure reports
            // LoginError and returns false.
            try
            {
                await currentSubscription.Set(username, password);
                await currentSubscription.Login();
                await onSuccessfulLogin(username);
                return true;
            }
            catch (Exception ex)
            {
                observableState.OnNext(EUsernamePasswordLoginState.LoginError);
                log.With(nameof(UsernamePasswordStreamingServiceHandler), nameof(OnValidCredentialsVerified)).Write("Failed to log DS in corrected.", ex.GetBaseException());
                return false;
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
                // The subscription source is detached first so no new subscription arrives during
                // teardown. The timer is cancelled before the subjects it writes to are disposed.
                subscriptionWatcher.Dispose();

                currentSubscriptionWatcher?.Dispose();
                currentSubscriptionWatcher = null;

                loginTimeout.Cancel();
                loginTimeout.Dispose();

                verboseLoggingSubscription?.Dispose();

                observableState.Dispose();
                observableEnabled.Dispose();
                observableUsername.Dispose();
                // The verifier passed to the constructor is disposed here too, so this handler
                // owns it.
                credentialsVerifier.Dispose();
            }
        }
    }
}
