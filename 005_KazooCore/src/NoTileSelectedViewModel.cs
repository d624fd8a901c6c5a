/*
 * Works out why no tile is shown and whether to prompt about a network problem. Watchers on
 * available rooms and enabled tiles set two flags, and each report calls UpdateBusyState. That
 * method combines the flags into BusyState and sets ShowProgress. Every BusyState value is also
 * pushed into a subject. Its pipeline sets ShowNetworkIssuePrompt only after the state with both
 * rooms and tiles missing has lasted six seconds. Dispose releases all three subscriptions
 * together.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class NoTileSelectedViewModel : NavigableViewModel<NavigationParameters>, IDisposable
    {
        /// <summary>
        /// The state reached only when there are no rooms and no enabled tiles, on top of the
        /// always-set NoTileSelected flag.
        /// </summary>
        private const EBusyState kNetworkProblemState = EBusyState.NoRoomsFound | EBusyState.NoTilesAvailable | EBusyState.NoTileSelected;

        private readonly IDisposable iCompositeDisposable;
        /// <summary>
        /// Carries each BusyState value into the prompt pipeline; a plain subject replays nothing
        /// to a later subscriber.
        /// </summary>
        private readonly Subject<EBusyState> iBusyStateSubject;
        private bool iRoomsAvailable;
        private bool iTilesAvailable;
        private EBusyState iBusyState;
        private bool iShowProgress;
        private bool iShowNetworkIssuePrompt;

        private bool disposed;

        public NoTileSelectedViewModel(IModel aModel)
            : base(aModel)
        {
            iBusyState = EBusyState.NoTileSelected;

            iBusyStateSubject = new Subject<EBusyState>();

            var watchRooms = aModel.House.RoomsAvailable.CreateWatcher(available => 
            {
                iRoomsAvailable = available.Any();
                UpdateBusyState();
            });
            var watchTiles = aModel.Tiles.EnabledTiles.CreateWatcher(available =>
            {
                iTilesAvailable = available.Any();
                UpdateBusyState();
            });

            // DistinctUntilChanged passes only switches between the problem and non-problem
            // states. Throttle drops a value if another arrives before its selector observable
            // yields, so a true waits six seconds and is dropped if a false comes first. A false
            // is returned without that delay. Example: rooms and tiles both vanish, so a true is
            // queued; a room returns four seconds later, and the false cancels it, so the prompt
            // never shows.
            var watchBusyState = iBusyStateSubject.Select(state => state == kNetworkProblemState)
                .DistinctUntilChanged()
                .Throttle(isProblemState =>
                {
                    var result = Observable.Return<bool>(isProblemState);

                    // if we are in a problem state delay the transition results
                    if (isProblemState)
                    {
                        result = result.Delay(TimeSpan.FromSeconds(6.0));
                    }

                    return result;
                })
                .Subscribe(
                    isProblemState => ShowNetworkIssuePrompt = isProblemState
                );

            // Watchers may already have reported before the subscription above, so push the current state.
            iBusyStateSubject.OnNext(iBusyState);

            iCompositeDisposable = new CompositeDisposable
            {
                watchRooms,
                watchTiles,
                watchBusyState
            };
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                iCompositeDisposable.Dispose();
            }
        }

        #region Private Members

        private void UpdateBusyState()
        {
            // Starts from NoTileSelected and ORs in one flag per missing source. For example,
            // rooms present but no tiles gives NoTileSelected | NoTilesAvailable.
            var state = EBusyState.NoTileSelected;

            if (!iRoomsAvailable)
            {
                state |= EBusyState.NoRoomsFound;
            }
            if (!iTilesAvailable)
            {
                state |= EBusyState.NoTilesAvailable;
            }

            // The setters run only on a real change, so the subject and bindings see each state
            // once.
            if (state != BusyState)
            {
                BusyState = state;
                // Progress shows while rooms or tiles are missing and hides once both are present.
                ShowProgress = !(state == EBusyState.NoTileSelected);
            }
        }

        #endregion Private Members

        #region Public API

        public EBusyState BusyState
        {
            get
            {
                return iBusyState;
            }
            private set
            {
                iBusyState = value;

                iBusyStateSubject.OnNext(iBusyState);
                RaisePropertyChanged(() => BusyState);
            }
        }

        public bool ShowProgress
        {
            get
            {
                return iShowProgress;
            }
            private set
            {
                iShowProgress = value;
                RaisePropertyChanged(() => ShowProgress);
            }
        }

        public bool ShowNetworkIssuePrompt
        {
            get
            {
                return iShowNetworkIssuePrompt;
            }
            private set
            {
                iShowNetworkIssuePrompt = value;
                RaisePropertyChanged(() => ShowNetworkIssuePrompt);
            }
        }

        public override bool IsRoot
        {
            get
            {
                return true;
            }
        }

        #endregion Public API
    }
}
