/*
 * Drives one username-and-password streaming service. Unlike the OAuth service, it gets its
 * credentials subscription asynchronously. Each device capability change resets a token source,
 * withdraws the old subscription and, if the device has a credentials service, requests a new one.
 * The callback publishes that subscription only if its token has not been cancelled. CombineLatest
 * merges the capability state, the handler's enabled flag and its login state, and OnStateChanged
 * maps each distinct combination to a service state, creating an endpoint through the base class
 * once logged in.
 */
using System;
using System.Threading;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ohLog;
using CyreTro.Os.App;

namespace StreamingService
{
    internal class UsernamePasswordBackedStreamingService : StreamingServiceBase
    {
        private readonly CredentialsServiceCapabilityWatcher deviceCapabilityWatcher;
        private readonly IDisposable capabilityStateWatcher;

        /// <summary>
        /// Guards the asynchronous subscription request. OnCapabilityStateChanged resets it on
        /// every capability change.
        /// </summary>
        private readonly ResetableCancellationTokenSource cancellationTokenSource;
        private readonly BehaviorSubject<ICredentialsServiceSubscription> observableSubscription;
        private readonly UsernamePasswordStreamingServiceHandler handler;
        private readonly IDisposable stateWatcher;
        private readonly BehaviorSubject<bool> observableSupportsLogin;

        private CombinedComponentState currentState;

        public UsernamePasswordBackedStreamingService(ILog log,
                                                      IObservable<IStandardRoom> observableRoom,
                                                      SourceSelectionPolicyDelegate sourceSelectionPolicy,
                                                      UsernamePasswordBackedStreamingServiceConstructionParams constructionParams)
            : base(log, constructionParams)
        {
            // The token source and both subjects exist before the capability subscription below,
            // which may call OnCapabilityStateChanged at once.
            cancellationTokenSource = new ResetableCancellationTokenSource();
            observableSupportsLogin = new BehaviorSubject<bool>(false);
            observableSubscription = new BehaviorSubject<ICredentialsServiceSubscription>(null);

            deviceCapabilityWatcher = new CredentialsServiceCapabilityWatcher(log, observableRoom, sourceSelectionPolicy);
            capabilityStateWatcher = deviceCapabilityWatcher.State.Subscribe(OnCapabilityStateChanged);
            // CredentialsVerifierFactory is invoked exactly once here, so it must be non-null. The
            // handler also receives observableSubscription and the login and logout callbacks.
            handler = new UsernamePasswordStreamingServiceHandler(log, constructionParams.CredentialsVerifierFactory.Invoke(), null, constructionParams.EndpointFactory, constructionParams.DSCredentialDataObfuscator, constructionParams.OnSuccessfulLogin, constructionParams.OnSuccessfulLogout, observableSubscription);
            // Emits once all three sources have a value, then on every change of any of them.
            stateWatcher = Observable.CombineLatest(deviceCapabilityWatcher.State, handler.EnabledState, handler.State, (dvState, enabledState, state) =>
                                     new CombinedComponentState(dvState, enabledState, state))
                                     .Subscribe(OnStateChanged);

            // Required before disposal, because the base disposes the username watcher.
            StartWatchingForUsernameChanges();
        }

        /*
         * IStreamingService implementation
         */

        public override IObservable<EDeviceSupportState> DeviceSupportState
        {
            get { return deviceCapabilityWatcher.State; }
        }

        public override IObservable<bool> SupportsUsernamePasswordLogin
        {
            get { return observableSupportsLogin; }
        }

        public override IObservable<EPreferredLoginMethod> PreferredLoginMethod
        {
            get { return Observable.Return(EPreferredLoginMethod.UsernamePassword); }
        }

        public override IUsernamePasswordStreamingServiceHandler UsernamePasswordHandler
        {
            get { return handler; }
        }

        public override IObservable<EUsernamePasswordLoginState> UsernamePasswordLoginState
        {
            get { return handler.State; }
        }

        public override IObservable<string> CurrentUsername
        {
            get { return handler.CurrentUsername; }
        }

        public override System.Threading.Tasks.Task Logout()
        {
            return handler.Logout();
        }

        /*
         * Service internal implementation details.
         */

        private void OnCapabilityStateChanged(EDeviceSupportState state)
        {
            // Reset runs first and the token is read after it, so each request carries the token
            // belonging to its own capability change.
            cancellationTokenSource.Reset();

            // The old subscription is withdrawn by publishing null before it is disposed, so
            // observers never hold a disposed one as current.
            IDisposable existingSubscription = observableSubscription.Value;
            observableSupportsLogin.OnNext(false);
            observableSubscription.OnNext(null);

            existingSubscription?.Dispose();

            if (state == EDeviceSupportState.Available && deviceCapabilityWatcher.HasCredentialsService)
            {
                CancellationToken token = cancellationTokenSource.Token;

                // The subscription arrives through a callback, possibly after later capability
                // changes; the token captured above decides whether it is still wanted.
                deviceCapabilityWatcher.CredentialsService.Create(ServiceId, subscription =>
                {
                    /*
                     * The state changed before the subscription was used. There's a chance the
                     * subscription has been disposed.
                     */
                    if(token.IsCancellationRequested)
                    {
                        // A subscription that arrives after cancellation is disposed here, since
                        // it was never published.
                        subscription.Dispose();
                        return;
                    }

                    // The cast yields null for another type, which the assert reports.
                    ICredentialsServiceSubscription standardSubscription = subscription as ICredentialsServiceSubscription;
                    Do.Assert(standardSubscription != null, "Null or wrong type of subscription");

                    observableSupportsLogin.OnNext(true);
                    observableSubscription.OnNext(standardSubscription);
                });
            }
        }

        private void OnStateChanged(CombinedComponentState state)
        {
            try
            {
                // The first emission always proceeds because currentState is null. Later repeats
                // of the same combination are skipped so a working endpoint is not torn down.
                if (state.Equals(currentState)) return;

                currentState = state;

                // Any real change cancels a pending creation or retry and removes the endpoint
                // before the new combination is evaluated.
                CancelEndpointCreation();
                TearDownCurrentEndpoint();

                // Check device supports the service and act accordingly.
                if (!CheckDeviceSupportsService(state.DeviceSupportState)) return;

                // Check if the service is supported by the firmware.
                if (state.LoginState == EUsernamePasswordLoginState.NotSupported)
                {
                    MoveToState(EStreamingServiceState.Unsupported, StatusLocalisation.Unsupported());
                    return;
                }

                // Check the service is still enabled for this device.
                if (!state.IsServiceEnabled)
                {
                    MoveToState(EStreamingServiceState.Disabled, StatusLocalisation.ServiceDisabled());
                    return;
                }

                /*
                 * Check the login and translate into a combined status.
                 */
                switch (state.LoginState)
                {
                    // Reached only after the device, firmware and enabled checks pass. For
                    // example, (Available, true, InvalidDetails) gives UPLogin with the
                    // invalid-login text, and Waiting and LoggingIn both give Busy. For LoggedIn,
                    // the base finishes creation asynchronously and then publishes Available or a
                    // retrying UPLoginError.
                    case EUsernamePasswordLoginState.LoggedIn:
                        // We should be able to create an endpoint now. Start doing that.
                        CreateEndpoint(handler);
                        break;
                    case EUsernamePasswordLoginState.NoDetails:
                        MoveToState(EStreamingServiceState.UPLogin, StatusLocalisation.NotLoggedIn());
                        break;
                    case EUsernamePasswordLoginState.InvalidDetails:
                        MoveToState(EStreamingServiceState.UPLogin, StatusLocalisation.InvalidLogin());
                        break;
                    case EUsernamePasswordLoginState.Waiting:
                    case EUsernamePasswordLoginState.LoggingIn:
                        MoveToState(EStreamingServiceState.Busy, StatusLocalisation.LoggingIn());
                        break;
                    case EUsernamePasswordLoginState.LoginError:
                        // LoginError passes an empty detail string, while a failed endpoint
                        // creation in the base passes the exception message.
                        MoveToState(EStreamingServiceState.UPLoginError, StatusLocalisation.LoginError(string.Empty));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception while evaluating leaves the service Busy with the internal-error
                // status.
                Log.With("StreamingService", "OnStateChanged").Write("Failed to calculate state changes. Something went wrong internally.", ex);
                MoveToState(EStreamingServiceState.Busy, StatusLocalisation.InternalError());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CancelEndpointCreation();
                TearDownCurrentEndpoint();

                // This service also owns a token source for subscription requests, which is
                // released here.
                cancellationTokenSource.Dispose();

                // As in OnCapabilityStateChanged, null is published before the old subscription is
                // disposed.
                ICredentialsServiceSubscription existingSubscription = observableSubscription.Value;
                if (existingSubscription != null)
                {
                    observableSubscription.OnNext(null);
                    existingSubscription.Dispose();
                }

                // The combined watcher goes before the handler and capability watcher whose
                // observables feed it.
                stateWatcher.Dispose();
                handler.Dispose();
                observableSubscription.Dispose();
                capabilityStateWatcher.Dispose();
                deviceCapabilityWatcher.Dispose();
                observableSupportsLogin.Dispose();
            }

            // The base runs last and releases the retry timer, endpoint token source, username
            // watcher and endpoint subject.
            base.Dispose(disposing);
        }

        /// <summary>
        /// An immutable snapshot of the three inputs, compared by value so OnStateChanged can skip
        /// repeats.
        /// </summary>
        private class CombinedComponentState : IEquatable<CombinedComponentState>
        {
            public CombinedComponentState(EDeviceSupportState deviceSupportState, bool isServiceEnabled, EUsernamePasswordLoginState loginState)
            {
                DeviceSupportState = deviceSupportState;
                IsServiceEnabled = isServiceEnabled;
                LoginState = loginState;
            }

            public EDeviceSupportState DeviceSupportState { get; }

            public bool IsServiceEnabled { get; }

            public EUsernamePasswordLoginState LoginState { get; }

            /*
             * IEquatable
             */

            public bool Equals(CombinedComponentState other)
            {
                // A null other, as for the unset currentState on the first emission, counts as
                // different.
                if (other == null) return false;

                return DeviceSupportState == other.DeviceSupportState
                    && IsServiceEnabled == other.IsServiceEnabled
                    && LoginState == other.LoginState;
            }
        }
    }
}
