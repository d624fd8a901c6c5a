/*
 * Adapts a device capability watcher into a radio catalogue client that exists only while the
 * device is usable. Every pair of support state and account id from the watcher publishes Starting
 * and tears down any current API, client and subscription. It then either publishes Stopped or
 * builds a fresh REST API and RalvivelClient keyed by the account id. The client's own state
 * changes are relayed through one BehaviorSubject, so subscribers keep a single State stream
 * across rebuilds. Browse, search and request calls forward to whichever client is current, and
 * Dispose cuts the watcher subscription before releasing the client.
 */
namespace StreamingService
{
    using System;
    using System.Threading;
    using System.Reactive.Subjects;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Reactive.Linq;

    using global::Ralvivel;
    using global::Ralvivel.Objects;
    using CyreTro.Os.App;

    /// <summary>
    /// Wraps an RalvivelClient for the radio catalogue and rebuilds it whenever the device state or
    /// account id changes. The account id becomes the device id passed to the API factory.
    /// </summary>
    internal class RalvivelRadioClientAdapter : IRalvivelClient, IDisposable
    {
        /// <summary>
        /// Pairs the latest support state with the latest account id, so one emission carries both
        /// inputs of the enable decision.
        /// </summary>
        private class DeviceState
        {
            public DeviceState(
                EDeviceSupportState deviceState,
                string accountId)
            {
                this.DeviceSupportState = deviceState;
                this.AccountId = accountId;
            }

            public EDeviceSupportState DeviceSupportState { get; }

            public string AccountId { get; }
        }

        private const string kRalvivelRadioDeviceIdConfigKey = "RadioRalvivelUserId";
        private const string kServiceId = "ralvivel.radios";
        private const string kServiceEndpoint = "ralvivel/radios";

        private readonly ohLog.ILog log;
        private readonly IWatchableThread thread;
        private readonly IDisposable capabilityStateWatcher;
        private readonly RalvivelApiFactory ralvivelApiFactory;
        /// <summary>
        /// Outlives every client rebuild and is the only thing State exposes. It is seeded with
        /// Starting, so a new subscriber always gets a current value.
        /// </summary>
        private readonly BehaviorSubject<ERalvivelServiceState> observableRalvivelStateWrapper;

        /// <summary>
        /// These three are created together by ConstructNewClient and released together by
        /// ClearExistingClient, and all three are null while the service is stopped.
        /// </summary>
        private RalvivelRestApi ralvivelApi;
        private RalvivelClient clientInternal;
        private IDisposable clientStateWatcher;

        public RalvivelRadioClientAdapter(
            ohLog.ILog log,
            IWatchableThread thread,
            RalvivelApiFactory ralvivelApiFactory,
            IRalvivelRadioDeviceCapabilityWatcher deviceCapabilityWatcher)
        {
            this.log = log;
            this.thread = thread;
            this.ralvivelApiFactory = ralvivelApiFactory;
            this.observableRalvivelStateWrapper = new BehaviorSubject<ERalvivelServiceState>(ERalvivelServiceState.Starting);

            // CombineLatest emits only after both the state stream and the account id stream have
            // produced a value, then on every change to either. Identical consecutive pairs are
            // not filtered, so each emission rebuilds the client even when the account id has not
            // changed.
            this.capabilityStateWatcher =
                deviceCapabilityWatcher.State.CombineLatest(
                     deviceCapabilityWatcher.AccountId,
                     (state, accountId) => new DeviceState(state, accountId))
                    .Subscribe(
                        x =>
                        {
                            this.observableRalvivelStateWrapper.OnNext(ERalvivelServiceState.Starting);

                            // Example: (Available, "abc") enables the service with device id
                            // "abc", while (Available, "") or (NotAssociated, "abc") leaves it
                            // stopped.
                            var enableService = x.DeviceSupportState == EDeviceSupportState.Available
                                && !string.IsNullOrEmpty(x.AccountId);

                            // Clearing happens before the branch, so a disabling pair also drops
                            // the old client and no stale client keeps serving after a state or
                            // account change.
                            this.ClearExistingClient();

                            if (!enableService)
                            {
                                // Not available, move to stopped state.
                                // Note that in stopped state we are not attached at all, so values will return null and methods will fail.
                                this.observableRalvivelStateWrapper.OnNext(ERalvivelServiceState.Stopped);
                                return;
                            }

                            this.ConstructNewClient(x.AccountId);
                        });
        }

        /// <summary>
        /// The account id is handed to the API factory as the device id. DistinctUntilChanged stops
        /// repeated identical client states from being republished, and the subscription is kept so
        /// it can be cut before the client is disposed.
        /// </summary>
        private void ConstructNewClient(string deviceIdToUse)
        {
            this.ralvivelApi = this.ralvivelApiFactory(deviceIdToUse);
            this.clientInternal = new RalvivelClient(kServiceId, kServiceEndpoint, this.ralvivelApi, this.log);
            this.clientStateWatcher = this.clientInternal.State.DistinctUntilChanged()
                .Subscribe(this.MoveToState);
        }

        /// <summary>
        /// Disposal runs subscription, then client, then API. Unsubscribing first keeps anything
        /// the client emits while shutting down out of State, and the API goes last because the
        /// client was built on it. Each field is nulled, so a second call does nothing and the
        /// getters below report null.
        /// </summary>
        private void ClearExistingClient()
        {
            this.clientStateWatcher?.Dispose();
            this.clientStateWatcher = null;

            this.clientInternal?.Dispose();
            this.clientInternal = null;

            this.ralvivelApi?.Dispose();
            this.ralvivelApi = null;
        }

        private void MoveToState(ERalvivelServiceState newState)
        {
            this.observableRalvivelStateWrapper.OnNext(newState);
        }

        /// <summary>
        /// These identity getters read the current client and yield null while no client exists,
        /// instead of failing.
        /// </summary>
        public string DeviceId => this.clientInternal?.DeviceId;

        public string ServiceId => this.clientInternal?.ServiceId;

        public string ServiceEndpoint => this.clientInternal?.ServiceEndpoint;

        /// <summary>
        /// Always a fixed single-value stream that does not depend on the client or the account id.
        /// </summary>
        public IObservable<string> CurrentUsername => Observable.Return("Contoso");

        public IObservable<ERalvivelServiceState> State => this.observableRalvivelStateWrapper;

        /// <summary>
        /// Each forwarding call below asserts that a client exists before using it. After a Stopped
        /// state there is none, so callers must wait for a rebuilt client.
        /// </summary>
        public Task<IReadOnlyList<IRalvivelObject>> GetRootBrowseTree(
            CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.GetRootBrowseTree(cancellationToken);
        }

        public Task<IRalvivelObject> GetObject(string objectUrl, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.GetObject(objectUrl, cancellationToken);
        }

        public Task<IRalvivelObject> GetContainerContents(string containerUrl, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.GetContainerContents(containerUrl, cancellationToken);
        }

        public Task<IRalvivelObject> SearchAlbums(string query, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.SearchAlbums(query, cancellationToken);
        }

        public Task<IRalvivelObject> SearchArtists(string query, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.SearchArtists(query, cancellationToken);
        }

        public Task<IRalvivelObject> SearchPlaylists(string query, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.SearchPlaylists(query, cancellationToken);
        }

        public Task<IRalvivelObject> SearchTracks(string query, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.SearchTracks(query, cancellationToken);
        }

        public Task<IRalvivelObject> SearchRadio(string query, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.SearchRadio(query, cancellationToken);
        }

        public Task<bool> MakeFavouriteRequest(string favouriteUrl, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.MakeFavouriteRequest(favouriteUrl, cancellationToken);
        }

        public Task<IRalvivelObject> MakePlaylistRequest(string playlistUrl, CancellationToken cancellationToken)
        {
            Do.Assert(this.clientInternal != null, "Accessing null client.");
            return this.clientInternal.MakePlaylistRequest(playlistUrl, cancellationToken);
        }

        /// <summary>
        /// Login and Logout always throw, because this client's identity comes from the device's
        /// account id rather than from user credentials.
        /// </summary>
        public Task<bool> Login(string username, string password)
        {
            throw new NotSupportedException("RalvivelRadio does not support logging in.");
        }

        public Task Logout()
        {
            throw new NotSupportedException("RalvivelRadio does not support logging out.");
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The capability subscription is cut first so no rebuild can start mid-teardown. The
        /// subject is disposed last, after the client subscription that relays into it has been
        /// cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.capabilityStateWatcher.Dispose();
                this.ClearExistingClient();
                this.observableRalvivelStateWrapper.Dispose();
            }
        }
    }
}
