/*
 * Serves playlist media-endpoint requests from the storage provider's watched playlist set. Browse
 * returns a playlist's tracks sorted by position, and List returns the playlist collection, newest
 * first. Both feed CreateSnapshot, which keeps a single watcher on the playlist set and rebuilds a
 * snapshot only when a caller-supplied predicate sees a relevant change. DoCreateSnapshot marshals
 * each result back to the watchable thread and stores it in Snapshot. Each new request cancels the
 * token of the previous one, so late results from an old request are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable 0067
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace telreRen
{
    class PlaylistsMediaEndpointSession : IMediaEndpointSession
    {
        public PlaylistsMediaEndpointSession(IWatchableThread aWatchableThread, ITagManager aTagManager, IPlaylistsStorageProvider aPlaylistsStorageProvider, PlaylistsMediaDatumFactory aMediaDatumFactory, CancellationToken aCancellationToken)
        {
            iWatchableThread = aWatchableThread;
            iTagManager = aTagManager;
            iPlaylistsStorageProvider = aPlaylistsStorageProvider;
            iMediaDatumFactory = aMediaDatumFactory;
            iCancellationToken = aCancellationToken;
            iDisposeHandler = new DisposeHandler();
        }

        public void Browse(IMediaDatum aDatum, Action aCallback)
        {
            // The token source and watcher fields are touched without locks, so every request must
            // come from the watchable thread.
            iWatchableThread.Assert();

            // Cancelling here makes continuations from the previous Browse or List bail out before
            // they overwrite Snapshot.
            if (iCancellationTokenSource != null)
            {
                iCancellationTokenSource.Cancel();
            }

            // Linking to the session token means cancelling the whole session also stops this
            // request.
            iCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(iCancellationToken);

            var token = iCancellationTokenSource.Token;

            string itemId = iMediaDatumFactory.Support.GetKeyId(aDatum);

            var playlist = iPlaylistsStorageProvider.WatchablePlaylists.Value.FirstOrDefault(p => p.Id == itemId);

            // An unknown datum is reported through the Error action only; aCallback is never
            // invoked.
            if (playlist == null)
            {
                OnError(new MediaDatumNotFoundException(aDatum));
                return;
            }

            CreateSnapshot(() =>
            {
                // The playlist is looked up again on each rebuild, so the snapshot shows the
                // latest state rather than the instance captured above.
                playlist = iPlaylistsStorageProvider.WatchablePlaylists.Value.FirstOrDefault(p => p.Id == itemId);

                List<IMediaDatum> sorted = new List<IMediaDatum>();

                // If the playlist has since been deleted, the snapshot is empty rather than an
                // error.
                if (playlist != null)
                {
                    foreach (var track in playlist.Tracks.OrderBy(t => t.Position))
                    {
                        sorted.Add(iMediaDatumFactory.Create<ITrack>(track));
                    }
                }

                return Task.Factory.StartNew(() => (ISnapshot<IMediaDatum>)new ListSnapshot<IMediaDatum>(sorted), token);
            }, aDatum2 => aDatum2, token, (p1, p2) =>
            {
                var oldPlaylist = p1.SingleOrDefault(p => p.Id == itemId);
                var newPlaylist = p2.SingleOrDefault(p => p.Id == itemId);

                // Rebuild only when the playlist appears, disappears, or its UpdateId changes. For
                // example, old "u1" and new "u2" gives true, while two missing entries give false.
                if (newPlaylist == null)
                {
                    return oldPlaylist != null;
                }

                return oldPlaylist == null || oldPlaylist.UpdateId != newPlaylist.UpdateId;
            }, CreateSnapshotCallback(aCallback));
        }

        /// <summary>
        /// Errors are delivered on the watchable thread and dropped once disposed. GetBaseException
        /// hands the handler the innermost exception.
        /// </summary>
        void OnError(Exception aException)
        {
            iWatchableThread.Schedule(() =>
            {
                iDisposeHandler.WhenNotDisposed(() =>
                {
                    if (iErrorAction != null)
                    {
                        iErrorAction(aException.GetBaseException());
                    }
                });
            });
        }

        public Action<Exception> Error
        {
            set
            {
                iErrorAction = value;
            }
        }

        public void Link(ITag aTag, string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A generic snapshot builder. aChanged compares the previous and current playlist sets and
        /// decides whether to call DoCreateSnapshot.
        /// </summary>
        void CreateSnapshot<T>(Func<Task<ISnapshot<T>>> aSnapshotFn, Func<T, IMediaDatum> aFactoryFn, CancellationToken aCancellationToken, Func<IEnumerable<IPlaylist>, IEnumerable<IPlaylist>, bool> aChanged, Action<IWatchableSnapshot<IMediaDatum>> aCallback)
        {
            iWatchableThread.Schedule(() => iDisposeHandler.WhenNotDisposed(() =>
            {
                // Only one watcher may be active, so a new Browse or List stops the earlier one
                // from rebuilding.
                if (iPlaylistsWatcher != null)
                {
                    iPlaylistsWatcher.Dispose();
                    iPlaylistsWatcher = null;
                }

                // Held per watcher. It starts as null, so the first notification always builds a
                // snapshot, and later ones are filtered by aChanged.
                IEnumerable<IPlaylist> previousPlaylists = null;
                iPlaylistsWatcher = iPlaylistsStorageProvider.WatchablePlaylists.CreateWatcher(aPlaylists =>
                {
                    if (previousPlaylists == null || aChanged(previousPlaylists, aPlaylists))
                    {
                        DoCreateSnapshot(aSnapshotFn, aFactoryFn, aCancellationToken, aCallback);
                    }

                    previousPlaylists = aPlaylists;
                });
            }));
        }

        /// <summary>
        /// Runs aSnapshotFn and adds two continuations: one publishes a successful result, the
        /// other reports a fault.
        /// </summary>
        void DoCreateSnapshot<T>(Func<Task<ISnapshot<T>>> aSnapshotFn, Func<T, IMediaDatum> aFactoryFn, CancellationToken aCancellationToken, Action<IWatchableSnapshot<IMediaDatum>> aCallback)
        {
            var task = aSnapshotFn();

            task.ContinueWith(t =>
            {
                iWatchableThread.Schedule(() =>
                {
                    // Checked again on the watchable thread, because the request can be superseded
                    // after the task completes.
                    if (aCancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // A null result produces no callback, and Snapshot keeps its old value.
                    if (t.Result != null)
                    {
                        aCallback(new WatchableSnapshot<T>(iWatchableThread, t.Result, aFactoryFn, OnError, () =>
                        {
                            iWatchableThread.Schedule(() =>
                            {
                                if (!aCancellationToken.IsCancellationRequested)
                                {
                                    DoCreateSnapshot(aSnapshotFn, aFactoryFn, aCancellationToken, aCallback);
                                }
                            });
                        }));
                    }
                });
            }, aCancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

            // NotOnRanToCompletion also matches cancelled tasks, but only faulted ones are
            // reported. The first inner exception is forwarded, unless the request was already
            // cancelled.
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    var ae = t.Exception;

                    if (!aCancellationToken.IsCancellationRequested)
                    {
                        OnError(ae.InnerException);
                    }
                }
            }, TaskContinuationOptions.NotOnRanToCompletion);
        }

        public void List(ITag aTag, Action aCallback)
        {
            iWatchableThread.Assert();

            if (iCancellationTokenSource != null)
            {
                iCancellationTokenSource.Cancel();
            }

            iCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(iCancellationToken);

            var token = iCancellationTokenSource.Token;

            // Only the playlist-collection tag is listed. Note that any other tag throws after the
            // previous request has already been cancelled.
            if (aTag == iTagManager.Playlist.Playlist)
            {
                CreateSnapshot(() =>
                {
                    // Playlists with no Version, or a major version newer than
                    // Playlist.kCurrentVersion, are left out. The rest are ordered with the most
                    // recently modified first.
                    var sorted = from p in iPlaylistsStorageProvider.WatchablePlaylists.Value where p.Version != null && p.Version.Major <= Playlist.kCurrentVersion.Major orderby p.LastModified descending select p;

                    List<IMediaDatum> result = new List<IMediaDatum>();

                    foreach (var s in sorted)
                    {
                        result.Add(iMediaDatumFactory.Create(s));
                    }

                    return Task.Factory.StartNew(() => (ISnapshot<IMediaDatum>)new ListSnapshot<IMediaDatum>(result), token);
                }, aDatum2 => aDatum2, token, (p1, p2) =>
                {
                    // The lists are compared by position on Id and title. For example, [A, B]
                    // against [B, A] gives true at index 0. A change to a playlist's tracks alone
                    // leaves both equal and causes no rebuild.
                    if (p1.Count() != p2.Count())
                    {
                        return true;
                    }

                    int i = 0;
                    foreach (var p in p1)
                    {
                        var pl = p2.ElementAt(i++);

                        if (pl.Id != p.Id || GetTitle(pl) != GetTitle(p))
                        {
                            return true;
                        }
                    }

                    return false;
                }, CreateSnapshotCallback(aCallback));
            }
            else
            {
                throw new ArgumentException(string.Format("Invalid List args: {0}", aTag.FullName));
            }
        }

        /// <summary>
        /// Titles are tried in a fixed order: playlist Title, then PlaylistTitle, then container
        /// Title. The first tag present with a non-null value wins, and null means none matched.
        /// </summary>
        string GetTitle(IPlaylist aPlaylist)
        {
            if (aPlaylist.MediaDatum[iTagManager.Playlist.Title] != null && aPlaylist.MediaDatum[iTagManager.Playlist.Title].Value != null)
            {
                return aPlaylist.MediaDatum[iTagManager.Playlist.Title].Value;
            }

            if (aPlaylist.MediaDatum[iTagManager.Playlist.PlaylistTitle] != null && aPlaylist.MediaDatum[iTagManager.Playlist.PlaylistTitle].Value != null)
            {
                return aPlaylist.MediaDatum[iTagManager.Playlist.PlaylistTitle].Value;
            }

            if (aPlaylist.MediaDatum[iTagManager.Container.Title] != null && aPlaylist.MediaDatum[iTagManager.Container.Title].Value != null)
            {
                return aPlaylist.MediaDatum[iTagManager.Container.Title].Value;
            }

            return null;
        }

        public void Match(ITag aTag, string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        public void Search(string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        public IWatchableSnapshot<IMediaDatum> Snapshot
        {
            get
            {
                // Read under the dispose lock, since Snapshot is replaced from
                // CreateSnapshotCallback.
                using (iDisposeHandler.Lock())
                {
                    return iSnapshot;
                }
            }
        }

        /// <summary>
        /// Stores the new snapshot before notifying the caller, so aCallback can read it through
        /// Snapshot.
        /// </summary>
        Action<IWatchableSnapshot<IMediaDatum>> CreateSnapshotCallback(Action aCallback)
        {
            return aSnapshot =>
            {
                iWatchableThread.Assert();
                iSnapshot = aSnapshot;
                aCallback();
            };
        }

        public void Dispose()
        {
            iWatchableThread.Assert();
            // The handler is disposed first, so already-scheduled CreateSnapshot and OnError work
            // does nothing. Cancelling then stops any pending snapshot continuations.
            iDisposeHandler.Dispose();

            if (iCancellationTokenSource != null)
            {
                iCancellationTokenSource.Cancel();
                iCancellationTokenSource = null;
            }

            if (iPlaylistsWatcher != null)
            {
                iPlaylistsWatcher.Dispose();
                iPlaylistsWatcher = null;
            }
        }

        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly CancellationToken iCancellationToken;
        readonly IPlaylistsStorageProvider iPlaylistsStorageProvider;
        readonly PlaylistsMediaDatumFactory iMediaDatumFactory;
        Action<Exception> iErrorAction;
        /// <summary>
        /// Belongs to the current Browse or List request and is replaced on each new one.
        /// </summary>
        CancellationTokenSource iCancellationTokenSource;
        DisposeHandler iDisposeHandler;
        IWatchableSnapshot<IMediaDatum> iSnapshot;
        /// <summary>
        /// The single active watcher on the playlist set. It is replaced by each CreateSnapshot and
        /// released on Dispose.
        /// </summary>
        IDisposable iPlaylistsWatcher;
    }
}
