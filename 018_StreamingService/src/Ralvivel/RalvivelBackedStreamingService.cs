/*
 * Drives the state of one Ralvivel-backed service from two inputs: the device capability watcher
 * and the Ralvivel client. The constructor pairs their latest values into a CombinedInternalState
 * and schedules each pair onto the watchable thread. There, OnStateChanged drops repeats and tears
 * down any endpoint or pending creation. It then maps the pair to a streaming-service state
 * through MoveToState, or asks the login handler for an endpoint. The handler, client and watcher
 * are disposed with this service, and a playlist checker is registered for its lifetime when a
 * playlist manager is supplied.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;
using global::Ralvivel;
using global::Ralvivel.MediaEndpoint;

namespace StreamingService.Ralvivel
{
    /// <summary>
    /// Streaming service whose state combines device capability with the Ralvivel client state; only
    /// username/password login reaches endpoint creation, OAuth is reported as unsupported.
    /// </summary>
    internal class RalvivelBackedStreamingService : StreamingServiceBase
    {
        /// <summary>
        /// Lets construction params substitute the login handler; when absent or returning null, a
        /// default RalvivelLoginHandler is built.
        /// </summary>
        public delegate RalvivelLoginHandler LoginHandlerFactory(IRalvivelClient client, UsernamePasswordBackedEndpointFactory endpointFactory);

        /// <summary>
        /// Either the factory-supplied handler or the default one. It serves as the
        /// username/password handler and, once the client reports Available, as the endpoint
        /// factory.
        /// </summary>
        readonly RalvivelLoginHandler handler;
        /// <summary>
        /// Called with ServiceId, only after a logout task has run to completion.
        /// </summary>
        readonly Func<string, Task> onSuccessfulLogout;
        readonly IDeviceCapabilityWatcher deviceCapabilityWatcher;

        readonly IWatchableThread thread;
        readonly IRalvivelClient ralvivelClient;
        /// <summary>
        /// Subscription to the combined state stream; disposed in Dispose right after
        /// disposeHandler.
        /// </summary>
        readonly IDisposable stateSubscription;
        /// <summary>
        /// Passed to ScheduleWhenNotDisposed with every state update, and disposed at the start of
        /// Dispose's ownership cleanup.
        /// </summary>
        readonly DisposeHandler disposeHandler;
        readonly IMediaEndpointPlaylistManager playlistManager;
        /// <summary>
        /// Null when no playlist manager was given; otherwise registered in the constructor and
        /// unregistered in Dispose.
        /// </summary>
        readonly IMediaEndpointPlaylistsChecker playlistChecker;

        /// <summary>
        /// Last processed combination. It is null until the first update, and Equals(null) returns
        /// false, so the first update is always handled.
        /// </summary>
        CombinedInternalState currentState;

        public string RalvivelServiceId { get; }
        /// <summary>
        /// Both flags derive from the same ServiceLoginMethod value, so at most one is true. Both
        /// are false when it is None.
        /// </summary>
        public bool IsOAuthLogin { get; }
        public bool IsUsernamePasswordLogin { get; }

        public RalvivelBackedStreamingService(string serviceId, string ralvivelServiceId, ILog log, IWatchableThread thread,
                                             IMediaEndpointPlaylistManager playlistManager,
                                             RalvivelBackedStreamingServiceConstructionParams constructionParams,
                                             IRalvivelClient ralvivelClient, IDeviceCapabilityWatcher deviceCapabilityWatcher)
            : base(log, constructionParams)
        {
            this.thread = thread;
            this.ralvivelClient = ralvivelClient;
            this.playlistManager = playlistManager;
            this.deviceCapabilityWatcher = deviceCapabilityWatcher;

            onSuccessfulLogout = constructionParams.OnSuccessfulLogout;
            RalvivelServiceId = ralvivelServiceId;
            IsOAuthLogin = constructionParams.ServiceLoginMethod == EPreferredLoginMethod.OAuth;
            IsUsernamePasswordLogin = constructionParams.ServiceLoginMethod == EPreferredLoginMethod.UsernamePassword;
            // Assigns the get-only override below: a single-value observable of the configured
            // method, fixed for the service's lifetime.
            PreferredLoginMethod = Observable.Return(constructionParams.ServiceLoginMethod);

            disposeHandler = new DisposeHandler();
            currentState = null;

            if (this.playlistManager != null)
            {
                // Built from ServiceId rather than RalvivelServiceId, and only created when a
                // playlist manager exists.
                playlistChecker = new RalvivelPlaylistChecker(ServiceId, new TagManager());
                this.playlistManager.RegisterChecker(playlistChecker);
            }

            var factory = constructionParams.LoginHandlerFactory;
            handler = factory?.Invoke(this.ralvivelClient, constructionParams.UsernamePasswordBackedEndpointFactory) ?? new RalvivelLoginHandler(ralvivelClient, constructionParams.UsernamePasswordBackedEndpointFactory);

            // CombineLatest emits nothing until both the watcher and the client have produced a
            // value. After that it emits on every change of either input, paired with the other's
            // latest value. Each pair is scheduled onto the watchable thread, so OnStateChanged
            // runs there.
            stateSubscription = Observable.CombineLatest(
                this.deviceCapabilityWatcher.State,
                this.ralvivelClient.State,
                (deviceSupportState, ralvivelClientState) => new CombinedInternalState(deviceSupportState, ralvivelClientState))
                    .Subscribe(x =>
                    {
                        this.thread.ScheduleWhenNotDisposed(disposeHandler, () => { OnStateChanged(x); });
                    });
        }

        public override IObservable<EDeviceSupportState> DeviceSupportState => deviceCapabilityWatcher.State;

        public override IObservable<bool> SupportsOAuthLogin => Observable.Return(IsOAuthLogin);

        public override IObservable<bool> SupportsUsernamePasswordLogin => Observable.Return(IsUsernamePasswordLogin);

        public override IObservable<EPreferredLoginMethod> PreferredLoginMethod { get; }

        public override IObservable<string> CurrentUsername => handler.CurrentUsername;

        public override IUsernamePasswordStreamingServiceHandler UsernamePasswordHandler => handler;

        public override IObservable<EUsernamePasswordLoginState> UsernamePasswordLoginState => handler.State;

        /// <summary>
        /// Returns the handler's own task, so callers awaiting Logout do not wait for
        /// onSuccessfulLogout. The continuation runs only when logout ran to completion, not on
        /// fault or cancellation.
        /// </summary>
        public override Task Logout()
        {
            var t = handler.Logout();

            t.ContinueWith(async _ =>
            {
                await onSuccessfulLogout?.Invoke(ServiceId);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            return t;
        }

        private void OnStateChanged(CombinedInternalState newState)
        {
            try
            {
                // Skips repeats: for example, device Available with client Available followed by
                // the same pair changes nothing and keeps the current endpoint.
                if (newState.Equals(currentState))
                {
                    return;
                }

                // Recorded before the work below, so if that work throws, the same pair is not
                // retried until either input changes.
                currentState = newState;

                // Every accepted change discards the current endpoint and any creation in flight,
                // even when the result is Available again. For example, device NoSource to
                // Available while the client stays Available still rebuilds the endpoint.
                CancelEndpointCreation();
                TearDownCurrentEndpoint();

                // Only NoRoom, NoFirmwareSupport and NotAssociated stop here; NoSource and
                // Available both go on to the login method choice.
                switch (newState.DeviceSupportState)
                {
                    case EDeviceSupportState.NoRoom:
                        MoveToState(EStreamingServiceState.Busy, StatusLocalisation.WaitingForRoom());
                        return;

                    case EDeviceSupportState.NoFirmwareSupport:
                        // State Unknown, paired with the Unsupported status text.
                        MoveToState(EStreamingServiceState.Unknown, StatusLocalisation.Unsupported());
                        return;

                    case EDeviceSupportState.NotAssociated:
                        MoveToState(EStreamingServiceState.NotAssociated, StatusLocalisation.NotAssociated());
                        return;
                }

                var chosenLoginMethod = ChooseLoginMethod();

                switch (chosenLoginMethod)
                {
                    case EPreferredLoginMethod.UsernamePassword:
                    case EPreferredLoginMethod.None:
                        // None is treated like username/password and follows the Ralvivel client
                        // state.
                        OnInternalRalvivelStateChanged(newState.RalvivelClientState);
                        return;

                    case EPreferredLoginMethod.OAuth:
                    default:
                        MoveToState(EStreamingServiceState.Unsupported, StatusLocalisation.Unsupported());
                        return;

                }

            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the scheduled action on the watchable
                // thread never sees them. The service keeps whatever state it had reached.
                Log
                    .With($"RalvivelBackedStreamingService-{ServiceId}", "OnStateChanged")
                    .Write("Failed to update internal state for service.", e);
            }
        }

        /// <summary>
        /// Maps the client state once the device is usable. NotStarted and
        /// CredentialsWatcherStarted show Busy, a subscription failure shows an internal error, and
        /// missing or bad credentials prompt for login. Available starts endpoint creation. Any
        /// other client value sets no new state, even though the previous endpoint has already been
        /// torn down.
        /// </summary>
        private void OnInternalRalvivelStateChanged(ERalvivelServiceState ralvivelState)
        {
            switch (ralvivelState)
            {
                case ERalvivelServiceState.NotStarted:
                case ERalvivelServiceState.CredentialsWatcherStarted:
                    MoveToState(EStreamingServiceState.Busy, StatusLocalisation.Subscribing());
                    break;

                case ERalvivelServiceState.SubscriptionError:
                    MoveToState(EStreamingServiceState.UPLoginError, StatusLocalisation.InternalError());
                    break;

                case ERalvivelServiceState.NoCredentials:
                    MoveToState(EStreamingServiceState.UPLogin, StatusLocalisation.NotLoggedIn());
                    break;

                case ERalvivelServiceState.InvalidCredentials:
                    MoveToState(EStreamingServiceState.UPLogin, StatusLocalisation.InvalidLogin());
                    break;

                case ERalvivelServiceState.Available:
                    // The handler is passed as the endpoint factory; its CreateEndpoint wraps the
                    // configured callback factory.
                    CreateEndpoint(handler);
                    break;
            }
        }

        /// <summary>
        /// At most one flag can be set, so checking OAuth first decides nothing. None results when
        /// neither flag is set.
        /// </summary>
        private EPreferredLoginMethod ChooseLoginMethod()
        {
            if (IsOAuthLogin)
            {
                return EPreferredLoginMethod.OAuth;
            }

            if (IsUsernamePasswordLogin)
            {
                return EPreferredLoginMethod.UsernamePassword;
            }

            return EPreferredLoginMethod.None;
        }

        /// <summary>
        /// Stops endpoint work first, then disposes disposeHandler and the state subscription
        /// before the handler, client and watcher they feed from. This service owns the client and
        /// watcher passed to its constructor and disposes them here, so callers must not reuse them
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancelEndpointCreation();
                TearDownCurrentEndpoint();

                disposeHandler.Dispose();
                stateSubscription.Dispose();
                handler.Dispose();
                ralvivelClient.Dispose();
                deviceCapabilityWatcher.Dispose();

                if (playlistManager != null && playlistChecker != null)
                {
                    playlistManager.UnRegisterChecker(playlistChecker);
                }
            }
        }

        /// <summary>
        /// Pair of the two inputs with value equality. OnStateChanged calls the IEquatable overload
        /// directly, since Equals(object) and GetHashCode are not overridden.
        /// </summary>
        private class CombinedInternalState : IEquatable<CombinedInternalState>
        {
            public CombinedInternalState(EDeviceSupportState deviceSupportState, ERalvivelServiceState ralvivelClientState)
            {
                DeviceSupportState = deviceSupportState;
                RalvivelClientState = ralvivelClientState;
            }

            public EDeviceSupportState DeviceSupportState { get; }

            public ERalvivelServiceState RalvivelClientState { get; }

            public bool Equals(CombinedInternalState other)
            {
                if (other == null)
                {
                    return false;
                }

                return DeviceSupportState == other.DeviceSupportState
                    && RalvivelClientState == other.RalvivelClientState;
            }
        }
    }
}
