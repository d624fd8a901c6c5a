/*
 * Drives one OAuth-login streaming service from three inputs: the device capability watcher's
 * state, the handler's enabled flag and the handler's login state. Each capability change replaces
 * the credentials subscription that the handler reads through observableSubscription.
 * CombineLatest merges the three inputs into a CombinedComponentState. OnStateChanged turns each
 * distinct combination into a published service state, and once logged in it asks the base class
 * to create an endpoint. Dispose releases the subscription, watchers, handler and subjects built
 * in the constructor, then chains to the base.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Linq;
using ohLog;
using CyreTro.Os.App;

using StreamingService.OAuth;

namespace StreamingService
{
    internal class OAuthBackedStreamingService : StreamingServiceBase
    {
        private readonly OAuthServiceCapabilityWatcher deviceCapabilityWatcher;
        private readonly IDisposable capabilityStateWatcher;

        /// <summary>
        /// Holds the current credentials subscription, or null while the device offers no usable
        /// OAuth service. The handler reads it, and OnCapabilityStateChanged replaces it on every
        /// capability change.
        /// </summary>
        private readonly BehaviorSubject<IOAuthCredentialsSubscription> observableSubscription;
        private readonly OAuthStreamingServiceHandler handler;
        private readonly IDisposable stateWatcher;
        private readonly BehaviorSubject<bool> observableSupportsLogin;
        private readonly IOAuthFactory oauthFactory;

        /// <summary>
        /// The last combination acted on. It is null until the first emission, so the first
        /// combination always passes the equality check in OnStateChanged.
        /// </summary>
        private CombinedComponentState currentState;

        public OAuthBackedStreamingService(ILog log,
                                           IOAuthFactory oauthFactory,
                                           IObservable<IStandardRoom> observableRoom,
                                           SourceSelectionPolicyDelegate sourceSelectionPolicy,
                                           OAuthBackedStreamingServiceConstructionParams constructionParams)
            : base(log, constructionParams)
        {
            this.oauthFactory = oauthFactory;

            deviceCapabilityWatcher = new OAuthServiceCapabilityWatcher(log, observableRoom, sourceSelectionPolicy);

            // Both subjects exist before the capability subscription below, because
            // OnCapabilityStateChanged writes to them and may run as soon as it subscribes.
            observableSubscription = new BehaviorSubject<IOAuthCredentialsSubscription>(null);
            observableSupportsLogin = new BehaviorSubject<bool>(false);

            capabilityStateWatcher = deviceCapabilityWatcher.State.Subscribe(OnCapabilityStateChanged);

            // The handler is given observableSubscription, so it sees each subscription
            // OnCapabilityStateChanged publishes, including the null published between
            // replacements.
            handler = new OAuthStreamingServiceHandler(log, ServiceId, oauthFactory, null, constructionParams.EndpointFactory, observableSubscription);
            // CombineLatest emits only after each of the three sources has produced a value, and
            // after that on every change of any of them, so OnStateChanged always gets the latest
            // value of all three.
            stateWatcher = Observable.CombineLatest(deviceCapabilityWatcher.State, handler.EnabledState, handler.State, (dvState, enabledState, loginState) =>
                                     new CombinedComponentState(dvState, enabledState, loginState))
                                     .Subscribe(OnStateChanged);

            // Keeps the handler's username in the base class so it can appear in the Authenticated
            // status once an endpoint exists.
            StartWatchingForUsernameChanges();
        }

        /*
         * IStreamingService implementation
         */

        public override IObservable<EDeviceSupportState> DeviceSupportState
        {
            get { return deviceCapabilityWatcher.State; }
        }

        public override IObservable<bool> SupportsOAuthLogin
        {
            get { return observableSupportsLogin; }
        }

        public override IObservable<EPreferredLoginMethod> PreferredLoginMethod
        {
            // Observable.Return yields the single value OAuth and then completes.
            get { return Observable.Return(EPreferredLoginMethod.OAuth); }
        }

        public override IOAuthStreamingServiceHandler OAuthHandler
        {
            get { return handler; }
        }

        public override IObservable<EOAuthLoginState> OAuthLoginState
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
            // The old subscription is read before the subjects are reset and is disposed only
            // after null has been published, so no observer is handed a subscription that is
            // already disposed.
            IDisposable existingSubscription = observableSubscription.Value;
            observableSupportsLogin.OnNext(false);
            observableSubscription.OnNext(null);

            existingSubscription?.Dispose();

            // A new subscription is made only when the device is Available, has an OAuth service,
            // and that service lists this ServiceId. In every other case login support stays false
            // and the subscription stays null.
            if (state == EDeviceSupportState.Available && deviceCapabilityWatcher.HasOAuthService)
            {
                /*
                 * We have a valid OAuth entry, this service will be in one of valid OAuth states.
                 */
                if (deviceCapabilityWatcher.OAuthService.SupportedServiceIds.Contains(ServiceId))
                {
                    // The as cast yields null for a result of another type, which the assert below
                    // reports.
                    IOAuthCredentialsSubscription subscription = oauthFactory.CreateCredentialsSubscription(ServiceId, deviceCapabilityWatcher.OAuthService) as IOAuthCredentialsSubscription;
                    Do.Assert(subscription != null, "Failed to construct the subscruption of a desired type");

                    observableSupportsLogin.OnNext(true);
                    observableSubscription.OnNext(subscription);
                }
            }
        }

        private void OnStateChanged(CombinedComponentState state)
        {
            try
            {
                // Repeated combinations are ignored, so an unchanged state does not tear down a
                // working endpoint. For example, two emissions of (Available, true, LoggedIn)
                // create the endpoint only once.
                if (state.Equals(currentState)) return;

                currentState = state;

                // Any real change first cancels a pending creation or retry and removes the
                // current endpoint, so an endpoint exists only while the latest combination is
                // LoggedIn.
                CancelEndpointCreation();
                TearDownCurrentEndpoint();

                // Check device supports the service and act accordingly.
                if (!CheckDeviceSupportsService(state.DeviceSupportState)) return;

                // Check if the service is supported by the firmware.
                if (state.OAuthState == EOAuthLoginState.NotSupported)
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
                switch (state.OAuthState)
                {
                    // Reached only when the device is supported, the firmware supports OAuth and
                    // the service is enabled. For example, (NoRoom, true, LoggedIn) stops earlier
                    // at Busy, and (Available, false, LoggedIn) stops at Disabled.
                    case EOAuthLoginState.Waiting:
                        MoveToState(EStreamingServiceState.Busy, StatusLocalisation.LoggingIn());
                        return;
                    case EOAuthLoginState.NoToken:
                        MoveToState(EStreamingServiceState.OAuthLogin, StatusLocalisation.OAuthNotLoggedIn());
                        return;
                    case EOAuthLoginState.TokenExpired:
                        MoveToState(EStreamingServiceState.OAuthLoginError, StatusLocalisation.OAuthTokenExpired());
                        return;
                    // Endpoint creation finishes asynchronously. The base then publishes Available
                    // or a retrying error, so the service state is not changed here.
                    case EOAuthLoginState.LoggedIn:
                        // We should be able to create an endpoint now. Start doing that.
                        CreateEndpoint(handler);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception while evaluating leaves the service Busy with the internal-error
                // status, instead of escaping into the subscription.
                Log.With("StreamingService", "OnStateChanged").Write("Failed to calculate state changes. Something went wrong internally.", ex);
                MoveToState(EStreamingServiceState.Busy, StatusLocalisation.InternalError());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Endpoint work stops and the endpoint is removed before the subscription and the
                // watchers that feed this class are released.
                CancelEndpointCreation();
                TearDownCurrentEndpoint();

                // Uses the same order as OnCapabilityStateChanged: publish null first, then
                // dispose the old subscription.
                IDisposable existingSubscription = observableSubscription.Value;
                if (existingSubscription != null)
                {
                    observableSubscription.OnNext(null);
                    existingSubscription.Dispose();
                }

                // The combined watcher is disposed before the handler and the capability watcher
                // whose observables feed it.
                stateWatcher.Dispose();
                handler.Dispose();
                observableSubscription.Dispose();
                capabilityStateWatcher.Dispose();
                deviceCapabilityWatcher.Dispose();
                observableSupportsLogin.Dispose();
            }

            // The base runs last and releases the retry timer, token source, username watcher and
            // endpoint subject.
            base.Dispose(disposing);
        }

        /// <summary>
        /// An immutable snapshot of the three inputs. Its value equality lets OnStateChanged skip
        /// combinations it has already handled.
        /// </summary>
        private class CombinedComponentState : IEquatable<CombinedComponentState>
        {
            public CombinedComponentState(EDeviceSupportState deviceSupportState, bool isServiceEnabled, EOAuthLoginState oauthState)
            {
                DeviceSupportState = deviceSupportState;
                IsServiceEnabled = isServiceEnabled;
                OAuthState = oauthState;
            }

            public EDeviceSupportState DeviceSupportState { get; }

            public bool IsServiceEnabled { get; }

            public EOAuthLoginState OAuthState { get; }

            /*
             * IEquatable
             */

            public bool Equals(CombinedComponentState other)
            {
                // A null other, as in the first comparison against the unset currentState, counts
                // as different.
                if (other == null) return false;

                return DeviceSupportState == other.DeviceSupportState
                    && IsServiceEnabled == other.IsServiceEnabled
                    && OAuthState == other.OAuthState;
            }
        }
    }
}
