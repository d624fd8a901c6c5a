/*
 * Works out whether the radio catalogue can run on the current room's device, and which account id
 * to use. It combines a general capability watcher, a cloud attribute on the device, and a cloud
 * proxy's account id and association status. Each distinct support-state change resets a
 * cancellation token and drops the previous proxy. It then either publishes a terminal state with
 * an empty account id or schedules proxy creation on the watchable thread. The token ties every
 * asynchronous step to the change that started it, so work from a superseded change is dropped.
 */
namespace StreamingService
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using ohLog;
    using CyreTro.Os.App;
    using StreamingService.Ralvivel;

    internal class RalvivelRadioDeviceCapabilityWatcher : IRalvivelRadioDeviceCapabilityWatcher
    {
        private readonly ohLog.ILog log;
        private readonly IWatchableThread thread;
        /// <summary>
        /// Seeded with an empty id, and State with NoRoom, so subscribers get a value immediately,
        /// before any device is seen.
        /// </summary>
        private readonly BehaviorSubject<string> observableAccountId;
        private readonly IDisposable ralvivelSupportWatcherSubscription;
        private readonly BehaviorSubject<EDeviceSupportState> observableState;
        /// <summary>
        /// Reset on every support-state change. The token captured at that moment guards the
        /// scheduled creation, its callback and the association handler.
        /// </summary>
        private readonly ResetableCancellationTokenSource cancellationTokenSource;
        private readonly RalvivelDeviceCapabilityWatcher ralvivelRadioSupportWatcher;
        /// <summary>
        /// Set on each Available change where the device has cloud support, and cleared by
        /// DisposeExistingProxy.
        /// </summary>
        private IProxyCloud proxyCloud;
        private IDisposable associationStateWatcher;

        public RalvivelRadioDeviceCapabilityWatcher(ohLog.ILog log, IWatchableThread thread, IObservable<IStandardRoom> observableRoom, SourceSelectionPolicyDelegate sourceSelectionPolicy, string ralvivelServiceId)
        {
            this.log = log;
            this.thread = thread;
            this.cancellationTokenSource = new ResetableCancellationTokenSource();
            this.ralvivelRadioSupportWatcher = new RalvivelDeviceCapabilityWatcher(log, observableRoom, sourceSelectionPolicy, ralvivelServiceId);
            this.observableAccountId = new BehaviorSubject<string>(string.Empty);
            this.observableState = new BehaviorSubject<EDeviceSupportState>(EDeviceSupportState.NoRoom);
            this.ralvivelSupportWatcherSubscription = this.ralvivelRadioSupportWatcher.State.DistinctUntilChanged()
                .Subscribe(this.OnRalvivelSupportStateChanged);
        }

        public IObservable<string> AccountId
        {
            get
            {
                return this.observableAccountId;
            }
        }

        public IObservable<EDeviceSupportState> State
        {
            get
            {
                return this.observableState;
            }
        }

        public ITopologyGroup CurrentDevice
        {
            get
            {
                return this.ralvivelRadioSupportWatcher.CurrentDevice;
            }
        }

        /// <summary>
        /// Runs only for distinct states. Any exception here is logged and swallowed, so the
        /// published state stays at whatever was last pushed.
        /// </summary>
        private void OnRalvivelSupportStateChanged(EDeviceSupportState state)
        {
            try
            {
                // Cancel any current watching and reset token.
                this.cancellationTokenSource.Reset();
                var token = this.cancellationTokenSource.Token;

                this.DisposeExistingProxy();

                // Not available, so stop doing any more things.
                if (state != EDeviceSupportState.Available)
                {
                    // For any non-Available state the input is passed straight through (for
                    // example, NoRoom stays NoRoom), and the account id returns to empty.
                    this.observableState.OnNext(state);
                    this.observableAccountId.OnNext(string.Empty);
                    return;
                }

                var currentRoom = this.ralvivelRadioSupportWatcher.CurrentDevice;

                // Device does not support cloud, move onto setting of null and wait.
                if (!currentRoom.Attributes.Contains("belbetix:Cloud"))
                {
                    this.observableState.OnNext(EDeviceSupportState.NoFirmwareSupport);
                    this.observableAccountId.OnNext(string.Empty);
                    return;
                }

                // Otherwise device does support cloud so connect to it.
                this.thread.Schedule(
                    () =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        currentRoom.Device.Create<IProxyCloud>(
                            p =>
                            {
                                // The previous proxy was disposed when this change began, so the
                                // slot is expected to be empty when the callback stores the new
                                // one.
                                Do.Assert(this.proxyCloud == null, "Proxy not null in callback");
                                Do.Assert(!token.IsCancellationRequested, "Cancelled in callback");

                                this.proxyCloud = p;
                                this.StartWatchingAssociationState(token);
                            },
                            token);
                    });
            }
            catch (Exception e)
            {
                this.log.With("RalvivelRadioDeviceCapabilityWatcher", "OnRalvivelSupportStateChanged").Write(
                    "Failed to calculate changes",
                    e);
            }
        }

        /// <summary>
        /// The watcher is disposed before the proxy whose values it observes. Dispose runs this
        /// through thread.Execute, in line with the thread.Assert check.
        /// </summary>
        private void DisposeExistingProxy()
        {
            this.thread.Assert();

            this.associationStateWatcher?.Dispose();
            this.associationStateWatcher = null;

            this.proxyCloud?.Dispose();
            this.proxyCloud = null;
        }

        private void StartWatchingAssociationState(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // CombineLatest emits once both account id and association status have values, then on
            // each change to either.
            var accountIdObservable = this.proxyCloud.AccountId.ToObservable();
            var associationObservable = this.proxyCloud.AssociationStatus.ToObservable();

            this.associationStateWatcher =
                accountIdObservable.CombineLatest(associationObservable, (id, state) => new { accountId = id, state = state }).Subscribe(
                    x =>
                    {
                        try
                        {
                            if (token.IsCancellationRequested)
                            {
                                return;
                            }

                            // Traced mapping: any status other than "Associated" gives
                            // NotAssociated and leaves AccountId unchanged; ("", "Associated")
                            // gives NoFirmwareSupport; ("abc", "Associated") gives Available and
                            // then AccountId "abc". State is pushed before the id, so a subscriber
                            // combining both first sees Available paired with the previous id.
                            var isAssociated = x.state == "Associated";
                            var isAccountIdSet = !string.IsNullOrEmpty(x.accountId);

                            if (!isAssociated)
                            {
                                this.observableState.OnNext(EDeviceSupportState.NotAssociated);
                                return;
                            }

                            if (!isAccountIdSet)
                            {
                                this.observableState.OnNext(EDeviceSupportState.NoFirmwareSupport);
                                return;
                            }

                            this.observableState.OnNext(EDeviceSupportState.Available);
                            this.observableAccountId.OnNext(x.accountId);
                        }
                        catch (Exception e)
                        {
                            this.log.With("RalvivelRadioDeviceCapabilityWatcher", "AssociationStateChanged").Write(
                                "Failed to react to state changes.",
                                e);
                        }
                    });
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Upstream subscriptions are released first. The proxy is then released on `thread` via
        /// Execute, as DisposeExistingProxy requires, and the subjects are disposed last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.cancellationTokenSource.Dispose();
                this.ralvivelSupportWatcherSubscription.Dispose();
                this.ralvivelRadioSupportWatcher.Dispose();

                this.thread.Execute(
                    () =>
                    {
                        this.DisposeExistingProxy();
                    });

                this.observableState.Dispose();
                this.observableAccountId.Dispose();
            }
        }
    }
}
