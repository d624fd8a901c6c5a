/*
 * Turns play-queue edits, made with string preset identifiers, into calls on a player's playlist
 * proxy, and reads id lists a range at a time into presets. An identifier carries the numeric
 * track id as a decimal string: MediaPresetIdentifier writes it, and PlaylistWriter parses it back
 * before each insert or delete. IdArraySnapshot fetches metadata only for non-zero ids, rebuilds
 * every slot in order and hands the fragment back on the watchable thread. InlineScheduler lets
 * the reply's continuation run on whichever thread completes the read, so the continuation can
 * pass the work straight to the watchable thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Net.ControlPoint;

namespace CyreTro.Os.App
{
    internal class MediaPresetIdentifier : IMediaPresetIdentifier
    {
        public MediaPresetIdentifier(uint aId)
        {
            // Stored as a decimal string, so id 42 becomes "42"; PlaylistWriter reads it back with
            // uint.Parse.
            Id = aId.ToString();
        }

        public string Id { get; }
    }

    /// <summary>
    /// Writes a player's play queue through its playlist service.
    /// </summary>
    internal class PlaylistWriter : IPlaylistWriter
    {
        /// <summary>
        /// The device error for a playlist that already holds TracksMax tracks; Insert turns only
        /// this code into PlaylistFullException, and any other ProxyError passes through unchanged.
        /// </summary>
        private const uint kErrorPlaylistFull = 801;
        private readonly IProxyPlaylist iProxy;

        public PlaylistWriter(IProxyPlaylist aProxy)
        {
            iProxy = aProxy;
        }

        public uint TracksMax { get { return iProxy.TracksMax; } }

        public Task<IMediaPresetIdentifier> Insert(IMediaPresetIdentifier aAfter, string aUri, IMediaMetadata aMetadata, bool aPlay)
        {
            // A null aAfter means after id 0, which puts the track first in the queue.
            return Insert(aAfter == null ? 0 : uint.Parse(aAfter.Id), aUri, aMetadata, aPlay);
        }

        public Task<IMediaPresetIdentifier> InsertNext(string aUri, IMediaMetadata aMetadata, bool aPlay)
        {
            // Inserts after the current track; with nothing current, Id is 0, so the track goes
            // first.
            return Insert(iProxy.Id.Value, aUri, aMetadata, aPlay);
        }

        public Task<IMediaPresetIdentifier> InsertEnd(string aUri, IMediaMetadata aMetadata, bool aPlay)
        {
            // Inserts after the last id; an empty queue gives LastOrDefault's 0, so the track goes
            // first, which is also the end.
            return Insert(iProxy.IdArray.Value.LastOrDefault(), aUri, aMetadata, aPlay);
        }

        private async Task<IMediaPresetIdentifier> Insert(uint aAfterId, string aUri, IMediaMetadata aMetadata, bool aPlay)
        {
            uint id;
            try
            {
                id = await iProxy.Insert(aAfterId, aUri, aMetadata);
            }
            catch (ProxyError e) when (e.Code == kErrorPlaylistFull)
            {
                throw new PlaylistFullException();
            }
            if (aPlay)
            {
                // Seeks only after the insert succeeded, using the id the device returned.
                await iProxy.SeekId(id);
            }
            return new MediaPresetIdentifier(id);
        }

        public Task Delete(IMediaPresetIdentifier aId)
        {
            return iProxy.DeleteId(uint.Parse(aId.Id));
        }

        public Task DeleteAll()
        {
            return iProxy.DeleteAll();
        }

        public async Task MakeRoomForInsert(uint aCount)
        {
            // The queue is read once; the deletions below do not change what this loop walks.
            var ids = iProxy.IdArray.Value.ToList();
            // Computed as a long so that a queue already above TracksMax gives a negative count
            // instead of wrapping; for example, TracksMax 1000 with 999 tracks gives 1.
            var free = (long)iProxy.TracksMax - ids.Count;
            // Deletes from the front of the queue, skipping the current track. With free 1 and
            // aCount 3, the first two non-current tracks go. If the loop runs out of tracks before
            // enough room is made, the method simply ends.
            foreach (var id in ids.Where(i => i != iProxy.Id.Value))
            {
                // An aCount of 0 stops before any delete.
                if (free >= aCount)
                {
                    break;
                }
                await iProxy.DeleteId(id);
                free++;
            }
        }
    }

    /// <summary>
    /// An entry of a list read by id (a playlist track, a radio preset, a pin).
    /// </summary>
    internal class MediaPreset : MediaMetadata, IMediaPreset
    {
        private readonly uint iId;
        /// <summary>
        /// Plays an entry by its id; the code that builds the list supplies it.
        /// </summary>
        private readonly Func<uint, Task> iPlay;

        public MediaPreset(uint aIndex, uint aId, IMediaMetadata aMetadata, bool aPlaying, Func<uint, Task> aPlay)
            : base(aMetadata)
        {
            // Index is the position in the list and iId is the device's id; Play and
            // CreateIdentifier both use the id.
            Index = aIndex;
            iId = aId;
            Playing = aPlaying;
            iPlay = aPlay;
        }

        public uint Index { get; }

        public bool Playing { get; }

        public Task Play()
        {
            return iPlay(iId);
        }

        public IMediaPresetIdentifier CreateIdentifier()
        {
            return new MediaPresetIdentifier(iId);
        }
    }

    /// <summary>
    /// A list of ids read a range at a time; each read calls back on the watchable thread with the
    /// presets aCreate makes from index, id and metadata (null for an empty slot or a missing id).
    /// </summary>
    internal class IdArraySnapshot : IWatchableSnapshot<IMediaPreset>
    {
        private readonly IWatchableThread iThread;
        private readonly IList<uint> iIds;
        private readonly Func<IEnumerable<uint>, Task<IEnumerable<IMediaMetadata>>> iRead;
        private readonly Func<uint, uint, IMediaMetadata, IMediaPreset> iCreate;
        private readonly ohLog.ILog iLog;

        public IdArraySnapshot(IWatchableThread aThread, IEnumerable<uint> aIds, Func<IEnumerable<uint>, Task<IEnumerable<IMediaMetadata>>> aRead, Func<uint, uint, IMediaMetadata, IMediaPreset> aCreate, ohLog.ILog aLog)
        {
            iThread = aThread;
            // Copied, so later changes to the source sequence cannot shift indexes under Read.
            iIds = aIds.ToList();
            iRead = aRead;
            iCreate = aCreate;
            iLog = aLog;
        }

        public uint Total { get { return (uint)iIds.Count; } }

        public IEnumerable<uint> Alpha { get { return null; } }

        public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<IMediaPreset>> aCallback)
        {
            // The slice for this page; past the end it is shorter or empty, so Total needs no
            // check here.
            var ids = iIds.Skip((int)aIndex).Take((int)aCount).ToList();
            // Each reply is scheduled on the thread as it comes, so reads call back in order.
            iRead(ids.Where(id => id != 0)).ContinueWith(t => iThread.Schedule(() =>
            {
                // A cancelled read is dropped and aCallback is never called.
                if (aCancellationToken.IsCancellationRequested)
                {
                    return;
                }
                if (t.IsFaulted)
                {
                    // A failed read is only logged; aCallback is not called.
                    iLog.Write("Read failed: " + t.Exception.GetBaseException().Message);
                    return;
                }
                var read = t.Result.ToList();
                var next = 0;
                var presets = new List<IMediaPreset>();
                for (var i = 0; i < ids.Count; i++)
                {
                    // Zero ids were never sent to iRead, so they take null and do not advance
                    // next. For example, ids [5,0,7] send [5,7], get [m5,m7] back and build
                    // (aIndex,5,m5), (aIndex+1,0,null), (aIndex+2,7,m7). This needs one result per
                    // requested id, in request order.
                    var metadata = ids[i] == 0 ? null : read[next++];
                    presets.Add(iCreate(aIndex + (uint)i, ids[i], metadata));
                }
                aCallback(new WatchableFragment<IMediaPreset>(aIndex, presets));
            }), CancellationToken.None, TaskContinuationOptions.None, InlineScheduler.Instance);
        }
    }

    /// <summary>
    /// Runs each continuation as soon as its task completes, on the thread that completes it.
    /// </summary>
    internal class InlineScheduler : TaskScheduler
    {
        public static readonly InlineScheduler Instance = new InlineScheduler();

        protected override void QueueTask(Task aTask)
        {
            // Runs the task at once on the calling thread instead of queueing it.
            TryExecuteTask(aTask);
        }

        protected override bool TryExecuteTaskInline(Task aTask, bool aTaskWasPreviouslyQueued)
        {
            return TryExecuteTask(aTask);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            // No task is ever left waiting here, so there is nothing to report.
            return Enumerable.Empty<Task>();
        }
    }
}
