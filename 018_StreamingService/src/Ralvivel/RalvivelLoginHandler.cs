/*
 * Login and Verify call the client's Login, Logout and the username pass straight through, and the
 * client's state stream is mapped into a username/password login state held in a BehaviorSubject.
 * Endpoint creation turns the callback-based factory into a Task. Relogin and Enable throw
 * NotSupportedException with a shared message.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using global::Ralvivel;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService.Ralvivel
{
    /// <summary>
    /// Adapts IRalvivelClient to the username/password handler, enabled-watcher and endpoint-factory
    /// contracts.
    /// </summary>
    internal class RalvivelLoginHandler : IUsernamePasswordStreamingServiceHandler, IServiceEnabledWatcher, IStreamingServiceEndpointFactory, IDisposable
    {
        private const string kNotSupported = "Action is not supported by Ralvivel.";
        readonly IRalvivelClient ralvivelClient;
        readonly UsernamePasswordBackedEndpointFactory endpointFactory;
        /// <summary>
        /// Starts at Waiting, so subscribers get a value before the client emits; it then holds the
        /// last mapped state.
        /// </summary>
        readonly BehaviorSubject<EUsernamePasswordLoginState> observableState;
        readonly IDisposable stateSubscription;

        public RalvivelLoginHandler(IRalvivelClient ralvivelClient, UsernamePasswordBackedEndpointFactory endpointFactory)
        {
            this.ralvivelClient = ralvivelClient;
            this.endpointFactory = endpointFactory;

            observableState = new BehaviorSubject<EUsernamePasswordLoginState>(EUsernamePasswordLoginState.Waiting);

            // Lives as long as this handler, and is disposed before the subject in Dispose.
            stateSubscription = this.ralvivelClient.State
                .Subscribe(OnRalvivelClientStateChanged);
        }

        public virtual IObservable<string> CurrentUsername => ralvivelClient.CurrentUsername;

        public IObservable<EUsernamePasswordLoginState> State => observableState;

        public Task Logout() => ralvivelClient.Logout();

        public Task Relogin()
        {
            throw new NotSupportedException(kNotSupported);
        }

        /// <summary>
        /// verifyFirst is never consulted; the client's Login result is returned unchanged.
        /// </summary>
        public Task<bool> Login(string username, string password, bool verifyFirst = true)
        {
            return ralvivelClient.Login(username, password);
        }

        /// <summary>
        /// Makes the same client Login call as Login, so a successful check also logs in with those
        /// details.
        /// </summary>
        public Task<bool> Verify(string username, string password)
        {
            return ralvivelClient.Login(username, password);
        }

        /// <summary>
        /// Always a single true value, so the service is never reported as disabled.
        /// </summary>
        public IObservable<bool> EnabledState => Observable.Return(true);

        public Task Enable()
        {
            throw new NotSupportedException(kNotSupported);
        }

        /// <summary>
        /// Bridges the callback factory to a Task, passing null credentials and subscription. The
        /// TrySet calls make the first outcome win, so a later success, failure or cancellation is
        /// ignored. If the token is already cancelled, Register runs its callback at once. The task
        /// is then cancelled before the factory is called, and the factory still runs.
        /// </summary>
        public Task<IProxyMediaEndpoint> CreateEndpoint(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<IProxyMediaEndpoint>();

            var cancellationWatcher = cancellationToken.Register(() =>
            {
                tcs.TrySetCanceled();
            });

            endpointFactory(
                null,
                null,
                cancellationToken,
                ep =>
                {
                    tcs.TrySetResult(ep);
                },
                ex =>
                {
                    tcs.TrySetException(ex);
                });

            // Releases the cancellation registration whichever way the task ends.
            tcs.Task.ContinueWith(_ =>
            {
                cancellationWatcher.Dispose();
            });

            return tcs.Task;
        }

        /// <summary>
        /// NotStarted and any unlisted value leave the last state unchanged; LoggingIn and
        /// NotSupported are never produced here.
        /// </summary>
        private void OnRalvivelClientStateChanged(ERalvivelServiceState clientState)
        {
            switch (clientState)
            {
                case ERalvivelServiceState.CredentialsWatcherStarted:
                    observableState.OnNext(EUsernamePasswordLoginState.Waiting);
                    break;

                case ERalvivelServiceState.SubscriptionError:
                    observableState.OnNext(EUsernamePasswordLoginState.LoginError);
                    break;

                case ERalvivelServiceState.InvalidCredentials:
                    observableState.OnNext(EUsernamePasswordLoginState.InvalidDetails);
                    break;

                case ERalvivelServiceState.NoCredentials:
                    observableState.OnNext(EUsernamePasswordLoginState.NoDetails);
                    break;

                case ERalvivelServiceState.Available:
                    observableState.OnNext(EUsernamePasswordLoginState.LoggedIn);
                    break;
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
                stateSubscription.Dispose();
                observableState.Dispose();
            }
        }
    }
}
