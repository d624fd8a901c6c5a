/*
 * Gives out one playlist writer per room name, shared by every caller that asks for that room and
 * reference counted under iLock. Each writer wraps a music room watcher and takes the watcher's
 * current playlist writer each time Enabled changes; every playlist operation goes through
 * RefCount, which keeps InsertAvailable false while any operation runs. Disposing a writer calls
 * back into the manager, and the last release for a room removes it from both tables and tears the
 * writer down outside the lock.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;
using ohLog;
using System.Threading.Tasks;

namespace Kazoo.Core
{
    public class PlaylistWriterManager : IPlaylistWriterManager
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly ITagManager iTagManager;
        /// <summary>
        /// Keyed by room name; both dictionaries gain or lose a key together in GetWriter and
        /// DisposeCalled.
        /// </summary>
        private readonly IDictionary<string, KazooPlaylistWriter> iPlaylistWriters;
        private readonly IDictionary<string, int> iReferenceCounts;
        private readonly ILog iLog;
        private readonly Object iLock = new Object();
        private bool iDisposed;


        private class KazooPlaylistWriter : IKazooPlaylistWriter
        {
            private readonly IWatchableThread thread;
            private readonly Action iActionDispose;
            private readonly StandardRoomWatcherMusic iRoomWatcher;
            /// <summary>
            /// Starts null and is replaced with the room watcher's writer each time Enabled
            /// changes.
            /// </summary>
            private IStandardPlaylistWriter iPlaylistWriter;
            private bool iDisposed;
            private readonly Watchable<bool> insertAvailable;
            private readonly IDisposable enabledWatcher;


            public KazooPlaylistWriter(IWatchableThread thread, ITagManager aTagManager, IStandardRoom aRoom, Action aActionDispose, ILog aLog)
            {
                this.thread = thread;
                insertAvailable = new Watchable<bool>(thread, "insertAvailable", true);
                iActionDispose = aActionDispose;
                iRoomWatcher = new StandardRoomWatcherMusic(aRoom, aLog);
                enabledWatcher = iRoomWatcher.Enabled.CreateWatcher(enabled =>
                {
                    iPlaylistWriter = iRoomWatcher.PlaylistWriter;
                });
            }

            public IWatchable<bool> InsertAvailable
            {
                get { return insertAvailable; }
            }

            /// <summary>
            /// Only releases one reference; InternalDispose runs when the manager's count for the
            /// room reaches zero, so one caller's Dispose leaves the writer working for others.
            /// </summary>
            public void Dispose()
            {
                Do.Assert(!iDisposed);
                iActionDispose();
            }

            public void InternalDispose()
            {
                iDisposed = true;
                enabledWatcher.Dispose();
                iRoomWatcher.Dispose();
                insertAvailable.Dispose();
            }

            /// <summary>
            /// Operations in progress; changed only in actions scheduled on thread, under reflock.
            /// </summary>
            private int refcount;
            private object reflock = new object();

            /// <summary>
            /// With no writer the returned task faults with InvalidOperationException instead of
            /// throwing here. Otherwise the increment is queued before the operation and the
            /// decrement after it ends, success or not: two overlapping Play calls take refcount 0
            /// to 1 (insert unavailable), 1 to 2, 2 to 1, then 1 to 0 (available again). Unwrap
            /// hands back the operation's own outcome, so faults still reach the caller.
            /// </summary>
            private Task RefCount(Func<Task> task)
            {
                if (iPlaylistWriter == null)
                {
                    return Task.Run(() =>
                    {
                        throw new InvalidOperationException("Room not currently enabled");
                    });
                }

                thread.Schedule(
                    () => { lock (reflock) { if (refcount++ == 0 && !iDisposed) { insertAvailable.Update(false); } } });

                return task().ContinueWith(
                    (t) => { thread.Schedule(() => { lock (reflock) { if (--refcount == 0 && !iDisposed) { insertAvailable.Update(true); } } }); return t; }).Unwrap();
            }

            public Task Play(IMediaDatum datum) { return RefCount(() => iPlaylistWriter.Play(datum)); }

            public Task Play(IEnumerable<IMediaDatum> datums) { return RefCount(() => iPlaylistWriter.Play(datums)); }

            public Task PlayNext(IMediaDatum datum) { return RefCount(() => iPlaylistWriter.PlayNext(datum)); }

            public Task PlayNext(IEnumerable<IMediaDatum> datums) { return RefCount(() => iPlaylistWriter.PlayNext(datums)); }

            public Task PlayLater(IMediaDatum datum) { return RefCount(() => iPlaylistWriter.PlayLater(datum)); }

            public Task PlayLater(IEnumerable<IMediaDatum> datums) { return RefCount(() => iPlaylistWriter.PlayLater(datums)); }

            public Task PlayFromHere(IEnumerable<IMediaDatum> datumsToPlayFrom, IEnumerable<IMediaDatum> priorDatumsFromParentCollection) { return RefCount(() => iPlaylistWriter.PlayFromHere(datumsToPlayFrom, priorDatumsFromParentCollection)); }

            public Task Delete(IMediaPreset preset) { return RefCount(() => iPlaylistWriter.Delete(preset)); }

            public Task Delete(IEnumerable<IMediaPreset> presets) { return RefCount(() => iPlaylistWriter.Delete(presets)); }

            public Task Reorder(IMediaPreset afterPreset, IMediaPreset preset) { return RefCount(() => iPlaylistWriter.Reorder(afterPreset, preset)); }

            public Task Reorder(IMediaPreset afterPreset, IEnumerable<IMediaPreset> presets) { return RefCount(() => iPlaylistWriter.Reorder(afterPreset, presets)); }

            public Task DeleteAll() { return RefCount(() => iPlaylistWriter.DeleteAll()); }

            // With no writer, while the room is disabled, no tracks can be added.
            public uint TracksMax { get { return iPlaylistWriter?.TracksMax ?? 0; } }
        }


        public PlaylistWriterManager(IWatchableThread aWatchableThread, ITagManager aTagManager, ILog aLog)
        {
            iWatchableThread = aWatchableThread;
            iTagManager = aTagManager;
            iLog = aLog;
            iPlaylistWriters = new Dictionary<string, KazooPlaylistWriter>();
            iReferenceCounts = new Dictionary<string, int>();
        }

        /// <summary>
        /// Creates the writer on the first request for a room name and counts every request; two
        /// calls for "Kitchen" return the same instance with count 2, and each caller must dispose
        /// it once.
        /// </summary>
        public IKazooPlaylistWriter GetWriter(IStandardRoom aRoom)
        {
            lock (iLock)
            {
                Do.Assert(!iDisposed);

                if (!iPlaylistWriters.ContainsKey(aRoom.Name))
                {
                    var writter = new KazooPlaylistWriter(
                            iWatchableThread,
                            iTagManager,
                            aRoom,
                            () => { DisposeCalled(aRoom.Name); },
                            iLog
                        );

                    iPlaylistWriters[aRoom.Name] = writter;
                    iReferenceCounts[aRoom.Name] = 0;
                }

                ++iReferenceCounts[aRoom.Name];
                return iPlaylistWriters[aRoom.Name];
            }
        }

        /// <summary>
        /// Decrements under the lock and, at zero, removes both entries there; InternalDispose runs
        /// after the lock is left, so watcher teardown never holds iLock. A later GetWriter for
        /// that room builds a new writer.
        /// </summary>
        private void DisposeCalled(string aRoomName)
        {
            bool dispose = false;
            KazooPlaylistWriter lWriter;

            lock (iLock)
            {
                lWriter = iPlaylistWriters[aRoomName];
                --iReferenceCounts[aRoomName];

                if (iReferenceCounts[aRoomName] <= 0)
                {
                    dispose = true;
                    iPlaylistWriters.Remove(aRoomName);
                    iReferenceCounts.Remove(aRoomName);
                }
            }

            if (dispose)
            {
                lWriter.InternalDispose();
            }
        }

        internal int Count { get { return iPlaylistWriters.Count; } }

        /// <summary>
        /// Sets the flag that GetWriter checks; writers already handed out stay live until their
        /// own Dispose.
        /// </summary>
        public void Dispose()
        {
            Do.Assert(!iDisposed);
            iDisposed = true;
        }
    }
}
