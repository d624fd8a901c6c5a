/*
 * Tracks which device in the current room a feature would use and publishes whether that device
 * supports the feature. Room updates reach OnRoomChanged, which clears the chosen device and, for
 * a non-null room, starts a watcher on that room's sources. Each source update runs the selection
 * policy and then the subclass's capability check, and pushes NoRoom, NoSource, NoFirmwareSupport
 * or Available into a BehaviorSubject. The two subclasses check for a credentials service or an
 * OAuth service and expose that service from the chosen device. Disposal ends the room
 * subscription and any source watcher.
 */
using System;
using CyreTro.Os.App;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Collections.Generic;

namespace StreamingService
{
    /// <summary>
    /// Subclasses supply only the capability test; room tracking, source selection and state
    /// publishing live here.
    /// </summary>
    internal abstract class DeviceCapabilityWatcher : IDeviceCapabilityWatcher
    {
        private readonly ohLog.ILog log;
        private readonly IDisposable roomSubscription;
        private readonly SourceSelectionPolicyDelegate sourceSelectionPolicy;
        /// <summary>
        /// A BehaviorSubject hands each new subscriber the latest state at once, starting with
        /// NoRoom before any room arrives.
        /// </summary>
        private readonly BehaviorSubject<EDeviceSupportState> observableState;
        /// <summary>
        /// Starts as null, so the first update is always handled, even a null room, which is mapped
        /// to an empty id.
        /// </summary>
        private string currentRoomId;

        private IDisposable sourceWatcher;

        public DeviceCapabilityWatcher(ohLog.ILog log,
                                       IObservable<IStandardRoom> observableRoom,
                                       SourceSelectionPolicyDelegate sourceSelectionPolicy)
        {
            this.log = log;
            this.sourceSelectionPolicy = sourceSelectionPolicy;

            observableState = new BehaviorSubject<EDeviceSupportState>(EDeviceSupportState.NoRoom);

            // DistinctUntilChanged drops repeats of the same room object. OnRoomChanged also
            // compares ids, so a different object with the same Id does not restart source
            // watching.
            roomSubscription = observableRoom
                .DistinctUntilChanged()
                .Subscribe(OnRoomChanged);
        }

        public IObservable<EDeviceSupportState> State => observableState;

        public ITopologyGroup CurrentDevice { get; private set; }

        protected EDeviceSupportState CurrentState => observableState.Value;

        protected abstract bool DoesDeviceHaveCapabilities(ITopologyGroup device);
         
        private void OnRoomChanged(IStandardRoom incomingRoom)
        {
            var incomingRoomId = incomingRoom?.Id ?? string.Empty;
            if (incomingRoomId == currentRoomId) return;

            currentRoomId = incomingRoomId;

            // Stop the previous room's watcher first so its callbacks can no longer change
            // CurrentDevice or the state.
            sourceWatcher?.Dispose();
            sourceWatcher = null;

            CurrentDevice = null;

            if (incomingRoom == null)
            {
                observableState.OnNext(EDeviceSupportState.NoRoom);
                return;
            }
            sourceWatcher = incomingRoom.Sources.CreateWatcher(OnRoomSourcesChanged);
        }

        private void OnRoomSourcesChanged(IEnumerable<ITopologySource> sources)
        {
            CurrentDevice = null;

            // The policy picks one source from the full list, or returns null when none fits; the
            // device used is that source's Group.
            var policySource = sourceSelectionPolicy(sources);
            if (policySource == null)
            {
                observableState.OnNext(EDeviceSupportState.NoSource);
                return;
            }

            // CurrentDevice stays set even when the capability check fails, so callers can still
            // inspect the device behind NoFirmwareSupport.
            CurrentDevice = policySource.Group;
            if (DoesDeviceHaveCapabilities(CurrentDevice))
            {
                observableState.OnNext(EDeviceSupportState.Available);
                return;
            }
            observableState.OnNext(EDeviceSupportState.NoFirmwareSupport);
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
                roomSubscription.Dispose();

                sourceWatcher?.Dispose();
                sourceWatcher = null;
            }
        }
    }

    internal class CredentialsServiceCapabilityWatcher
        : DeviceCapabilityWatcher
    {
        public CredentialsServiceCapabilityWatcher(ohLog.ILog log,
                                                   IObservable<IStandardRoom> observableRoom,
                                                   SourceSelectionPolicyDelegate sourceSelectionPolicyDelegate)
            : base(log, observableRoom, sourceSelectionPolicyDelegate)
        { }

        /// <summary>
        /// Reads false while no device is chosen, for example after a room change and before the
        /// next source update.
        /// </summary>
        public bool HasCredentialsService => CurrentDevice?.HasCredentialsService ?? false;
        public IProxyCredentials CredentialsService => CurrentDevice?.CredentialsService;

        protected override bool DoesDeviceHaveCapabilities(ITopologyGroup device)
        {
            return device.HasCredentialsService;
        }
    }

    internal class OAuthServiceCapabilityWatcher
        : DeviceCapabilityWatcher
    {
        public OAuthServiceCapabilityWatcher(ohLog.ILog log,
                                             IObservable<IStandardRoom> observableRoom,
                                             SourceSelectionPolicyDelegate sourceSelectionPolicyDelegate)
            : base(log, observableRoom, sourceSelectionPolicyDelegate)
        { }

        public bool HasOAuthService => CurrentDevice?.HasOAuthService ?? false;
        /// <summary>
        /// Null while no device is chosen, as with CredentialsService above.
        /// </summary>
        public IProxyOAuth OAuthService => CurrentDevice?.OAuthService;

        protected override bool DoesDeviceHaveCapabilities(ITopologyGroup device)
        {
            return device.HasOAuthService;
        }
    }
}
