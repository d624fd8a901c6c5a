/*
 * Shared core for streaming services. It owns the published endpoint and the combined status, and
 * it gives subclasses the steps they chain on each state change: CancelEndpointCreation,
 * TearDownCurrentEndpoint, CheckDeviceSupportsService, MoveToState and CreateEndpoint.
 * CreateEndpoint runs an endpoint factory under a resettable cancellation token and, after each
 * failure, schedules another attempt sixty seconds later. Login-related members default to
 * not-supported values or throw, and subclasses override the ones they provide. Subclasses call
 * StartWatchingForUsernameChanges from their constructors and chain their Dispose(bool) to this
 * one.
 */
using System;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ohLog;
using CyreTro.Os.App;

namespace StreamingService
{
    internal abstract class StreamingServiceBase : IOwnedStreamingService
    {
        /// <summary>
        /// The delay between a failed endpoint creation and the next attempt.
        /// </summary>
        private static readonly TimeSpan kRetryTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Holds the current endpoint, or null. BehaviorSubject replays the latest value to each
        /// new subscriber.
        /// </summary>
        private readonly BehaviorSubject<IProxyMediaEndpoint> observableEndpoint;
        private readonly ResetableCancellationTokenSource endpointCreationTokenSource;
        private readonly BehaviorSubject<StreamingServiceStateCollection> observableCombinedState;

        /// <summary>
        /// The latest value from CurrentUsername, used in the Authenticated status message.
        /// </summary>
        private string currentUsernameValue;
        private SafeTimer endpointCreationRetryTimer;
        private IDisposable currentUsernameWatcher;

        public abstract IObservable<EDeviceSupportState> DeviceSupportState { get; }

        public abstract IObservable<EPreferredLoginMethod> PreferredLoginMethod { get; }

        public abstract IObservable<string> CurrentUsername { get; }

        public abstract Task Logout();

        protected ILog Log { get; }

        protected IStreamingServiceStatusLocalisation StatusLocalisation { get; }

        public StreamingServiceBase(ILog log, StreamingServiceConstructionParams2 constructionParams)
        {
            Log = log;
            StatusLocalisation = constructionParams.StatusLocalisation;

            ServiceId = constructionParams.ServiceId;

            endpointCreationTokenSource = new ResetableCancellationTokenSource();

            observableEndpoint = new BehaviorSubject<IProxyMediaEndpoint>(null);
            // Starts as Unknown with an empty message until a subclass first calls MoveToState.
            observableCombinedState = new BehaviorSubject<StreamingServiceStateCollection>(new StreamingServiceStateCollection(EStreamingServiceState.Unknown, string.Empty));
        }

        /*
         * IStreamingService implementation
         */

        public string ServiceId { get; }

        public IObservable<IProxyMediaEndpoint> Endpoint
        {
            get { return observableEndpoint; }
        }

        public IObservable<StreamingServiceStateCollection> CombinedState
        {
            get { return observableCombinedState; }
        }

        public virtual IObservable<bool> SupportsOAuthLogin
        {
            get { return Observable.Return(false); }
        }

        public virtual IObservable<bool> SupportsUsernamePasswordLogin
        {
            get { return Observable.Return(false); }
        }

        public virtual IObservable<EOAuthLoginState> OAuthLoginState
        {
            get { return Observable.Return(EOAuthLoginState.NotSupported); }
        }

        public virtual IObservable<EUsernamePasswordLoginState> UsernamePasswordLoginState
        {
            get { return Observable.Return(EUsernamePasswordLoginState.NotSupported); }
        }

        public virtual IOAuthStreamingServiceHandler OAuthHandler
        {
            // Services that do not override this have no OAuth handler and throw
            // NotSupportedException.
            get { throw new NotSupportedException(); }
        }

        public virtual IUsernamePasswordStreamingServiceHandler UsernamePasswordHandler
        {
            get { throw new NotSupportedException(); }
        }

        protected void MoveToState(EStreamingServiceState newState, string statusMessage)
        {
            // A log line is written only when the state value changes, but a new collection is
            // published on every call. So a new message under the same state, such as different
            // error text under UPLoginError, still reaches subscribers.
            if(observableCombinedState.Value?.State != newState)
            {
                Log.With("StreamingService", "MoveToState").Write("Service {0} - update state : {1}, {2}", ServiceId, newState, statusMessage);
            }

            StreamingServiceStateCollection combinedState = new StreamingServiceStateCollection(newState, statusMessage);
            observableCombinedState.OnNext(combinedState);
        }

        protected void TearDownCurrentEndpoint()
        {
            // Null is published before disposal, so subscribers drop the endpoint before it is
            // disposed. When there is no endpoint, this does nothing.
            IProxyMediaEndpoint endpoint = observableEndpoint.Value;
            if (endpoint != null)
            {
                observableEndpoint.OnNext(null);
                endpoint.Dispose();
            }
        }

        protected void CancelEndpointCreation()
        {
            // Stops any scheduled retry and resets the token source whose token CreateEndpoint
            // gives to the factory and its continuation.
            CancelRetryTimer();
            endpointCreationTokenSource.Reset();
        }

        protected void CreateEndpoint(IStreamingServiceEndpointFactory endpointFactory)
        {
            // Cancelling first drops any earlier retry timer and resets the token source before
            // this attempt reads its token.
            CancelEndpointCreation();

            // The continuation is registered with the same token and NotOnCanceled. It does not
            // run if the factory task ends canceled or if the token is cancelled before it starts,
            // and it runs on the default scheduler.
            endpointFactory.CreateEndpoint(endpointCreationTokenSource.Token)
                           .ContinueWith(t =>
                           {
                               if (t.IsFaulted)
                               {
                                   // GetBaseException unwraps the AggregateException to the
                                   // innermost error, whose message goes into the status text.
                                   Exception ex = t.Exception.GetBaseException();
                                   Log.With("StreamingService-" + ServiceId, "CreateEndpoint").Write("Failed to construct a streaming service endpoint.", ex);

                                   // The retry timer is replaced, not stacked. For example, a
                                   // failure at 0 s schedules one retry at 60 s, which calls
                                   // CreateEndpoint with the same factory; if that fails too, the
                                   // next retry is at 120 s.
                                   CancelRetryTimer();

                                   endpointCreationRetryTimer = new SafeTimer(() =>
                                   {
                                       CreateEndpoint(endpointFactory);
                                   });

                                   endpointCreationRetryTimer.FireIn(kRetryTimeout);
                                   MoveToState(EStreamingServiceState.UPLoginError, StatusLocalisation.LoginErrorWithRetry(ex.Message));
                               }
                               else
                               {
                                   // The endpoint is published before the state becomes Available,
                                   // so observers that react to Available can already read it.
                                   observableEndpoint.OnNext(t.Result);
                                   MoveToState(EStreamingServiceState.Available, StatusLocalisation.Authenticated(currentUsernameValue));
                               }
                           },
                           endpointCreationTokenSource.Token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        protected void StartWatchingForUsernameChanges()
        {
            // Base Dispose disposes this watcher without a null check, so a subclass must call
            // this before it can be disposed. It must also be called after the subclass has made
            // CurrentUsername readable.
            currentUsernameWatcher = CurrentUsername.Subscribe(x =>
            {
                currentUsernameValue = x;
            });
        }

        protected bool CheckDeviceSupportsService(EDeviceSupportState state)
        {
            // Publishes a state and returns false for each of the four unusable device states. Any
            // other value, such as Available, returns true and leaves the state for the caller to
            // set.
            switch (state)
            {
                case EDeviceSupportState.NoRoom:
                    MoveToState(EStreamingServiceState.Busy, StatusLocalisation.WaitingForRoom());
                    return false;
                case EDeviceSupportState.NoSource:
                    MoveToState(EStreamingServiceState.Disabled, StatusLocalisation.PlaylistSourceUnavailable());
                    return false;
                case EDeviceSupportState.NoFirmwareSupport:
                    MoveToState(EStreamingServiceState.Unsupported, StatusLocalisation.Unsupported());
                    return false;
                case EDeviceSupportState.NotAssociated:
                    MoveToState(EStreamingServiceState.NotAssociated, StatusLocalisation.NotAssociated());
                    return false;
                default:
                    return true;
            }
        }

        private void CancelRetryTimer()
        {
            if (endpointCreationRetryTimer != null)
            {
                endpointCreationRetryTimer.Cancel();
                endpointCreationRetryTimer.Dispose();
                endpointCreationRetryTimer = null;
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
                // The pending retry and creation are stopped before the token source and the
                // subjects are disposed.
                CancelRetryTimer();

                CancelEndpointCreation();
                endpointCreationTokenSource.Dispose();

                // The current endpoint is disposed directly here, without publishing null first.
                if (observableEndpoint.Value != null)
                {
                    observableEndpoint.Value.Dispose();
                }

                currentUsernameWatcher.Dispose();
                observableCombinedState.Dispose();
                observableEndpoint.Dispose();
            }
        }
    }
}
