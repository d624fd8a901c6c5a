/*
 * Holds the search panel's state as watchables on one watchable thread: whether search is shown,
 * whether a search is running, and the search profile of the selected tile. The profile follows
 * the tiles' SelectedTile through two levels of watcher, and search text goes out to subscribers
 * through a Reactive Extensions subject. SetVisible and SetSearching queue their updates on the
 * thread and run them through iDisposeHandler, which Dispose shuts first, before it releases the
 * watchers and watchables.
 */
using System;
using CyreTro.Os.App;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using System.Reactive.Subjects;

namespace Kazoo.Core
{
    public class ModelSearch : IModelSearch
    {
        private readonly Watchable<ISearchProfile> iCurrentProfile;
        private readonly Watchable<bool> iVisible;
        private readonly Watchable<bool> iSearching;
        private readonly IWatchableThread iThread;
        private readonly IDisposable iCurrentTileWatcher;
        private IDisposable iCurrentTileProfileWatcher;
        private readonly DisposeHandler iDisposeHandler;
        private readonly Subject<string> iSearchChangedObservable;

        /// <summary>
        /// Counts show requests that are still open; Visible is true while the count is above zero.
        /// </summary>
        private uint iRefCount;

        public ModelSearch(IWatchableThread aThread, IStandardTiles aTiles)
        {
            iThread = aThread;
            iRefCount = 0;
            iDisposeHandler = new DisposeHandler();

            iVisible = new Watchable<bool>(aThread, "searchvisible", false);
            iSearching = new Watchable<bool>(aThread, "searching", false);
            iCurrentProfile = new Watchable<ISearchProfile>(aThread, "searchcurrentprofile", new UnavailableSearchProfile(aThread));

            // On each tile change the previous tile's profile watcher is dropped first, so an
            // earlier tile can no longer write into iCurrentProfile; with no tile the profile
            // falls back to a new unavailable profile.
            iCurrentTileWatcher = aTiles.SelectedTile.CreateWatcher(tile =>
                {
                    DisposeTileProfileWatcher();

                    if (tile.HasValue)
                    {
                        iCurrentTileProfileWatcher = tile.Value.SearchProfile.CreateWatcher(profile => iCurrentProfile.Update(profile));
                    }
                    else
                    {
                        iCurrentProfile.Update(new UnavailableSearchProfile(aThread));
                    }
                });

            iSearchChangedObservable = new Subject<string>();
        }

        /// <summary>
        /// Nulling the field makes a second call do nothing, so Dispose can call this after any
        /// number of tile changes.
        /// </summary>
        private void DisposeTileProfileWatcher()
        {
            if (iCurrentTileProfileWatcher != null)
            {
                iCurrentTileProfileWatcher.Dispose();
                iCurrentTileProfileWatcher = null;
            }
        }

        public IWatchable<bool> Visible
        {
            get
            {
                return iVisible;
            }
        }

        public IWatchable<bool> Searching
        {
            get
            {
                return iSearching;
            }
        }

        public IWatchable<ISearchProfile> CurrentProfile
        {
            get
            {
                return iCurrentProfile;
            }
        }

        public IObservable<string> WhenSearchChanges
        {
            get
            {
                return iSearchChangedObservable;
            }
        }

        public void SetSearchChanged(string newSearchTerm)
        {
            // Pushed to subscribers directly on the caller's thread, not through iThread.
            iSearchChangedObservable.OnNext(newSearchTerm);
        }

        /// <summary>
        /// Reference counted so several callers can show search independently: two true calls give
        /// 2 and visible, one false leaves 1 and still visible, and a second false reaches 0 and
        /// hides. Each false call is expected to pair with an earlier true call.
        /// </summary>
        public void SetVisible(bool aVisible)
        {
            iThread.Schedule(() =>
                {
                    iDisposeHandler.WhenNotDisposed(() =>
                        {
                            if (aVisible)
                            {
                                ++iRefCount;
                            }
                            else
                            {
                                Do.Assert(iRefCount != 0);
                                --iRefCount;
                            }

                            iVisible.Update(iRefCount != 0);
                        });
                });
        }

        public void SetSearching(bool aSearching)
        {
            iThread.Schedule(() =>
                {
                    iDisposeHandler.WhenNotDisposed(() =>
                        {
                            iSearching.Update(aSearching);
                        });
                });
        }

        public void Dispose()
        {
            // Disposed first, so updates still queued from SetVisible or SetSearching reach a
            // handler that is already disposed before the watchables below are released.
            iDisposeHandler.Dispose();

            DisposeTileProfileWatcher();
            iCurrentTileWatcher.Dispose();
            iCurrentProfile.Dispose();
            iVisible.Dispose();
            iSearching.Dispose();
        }
    }
}
