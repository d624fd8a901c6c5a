/*
 * Turns requests to play, queue, remove and move media into calls on the playlist writer, one item
 * at a time. Each item's insert is a continuation of the previous one, and every item after the
 * first goes after the identifier returned for the item before it, so the items keep their input
 * order. When an insert fails with PlaylistFullException, the writer is asked to make room for the
 * items not yet inserted and that insert is tried again. Deletes and reorders are chained the same
 * way, one preset after another. The public play methods log any failure and do not rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    internal class StandardPlaylistWriter : IStandardPlaylistWriter
    {
        /// <summary>
        /// Supplies the Uri tag that is read for each item's URL and the Episode type that
        /// IsPlayable accepts.
        /// </summary>
        private readonly ITagManager tagManager;
        /// <summary>
        /// Receives every insert, delete, make-room and count query; this class keeps no playlist
        /// state of its own.
        /// </summary>
        private IPlaylistWriter playlistWriter;
        private ohLog.ILog log;

        public StandardPlaylistWriter(ITagManager tagManager, IPlaylistWriter playlistWriter, ohLog.ILog log)
        {
            this.tagManager = tagManager;
            this.playlistWriter = playlistWriter;
            this.log = log;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Overridable hook for subclasses; it has nothing to release here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }


        public async Task Play(IMediaDatum datum)
        {
            await Play(new IMediaDatum[] { datum });
        }

        /// <summary>
        /// Appends the items to the end of the playlist, and only the first item is inserted with
        /// startPlaying set.
        /// </summary>
        public async Task Play(IEnumerable<IMediaDatum> datums)
        {
            try
            {
                await this.InsertEnd(datums, true);
            }
            catch (Exception e)
            {
                this.log.With("StandardPlaylistWriter", "Play").LogPrepender.Write("Play unsuccessful", e, Enumerable.Empty<ohLog.ILogProperty>());
            }
        }

        public async Task PlayNext(IMediaDatum datum)
        {
            await this.PlayNext(new IMediaDatum[] { datum });
        }

        /// <summary>
        /// Places the first item right after the current position, and each later item after the
        /// one inserted before it; playback is not started.
        /// </summary>
        public async Task PlayNext(IEnumerable<IMediaDatum> datums)
        {
            try
            {
                await this.InsertNext(datums, false);
            }
            catch (Exception e)
            {
                this.log.With("StandardPlaylistWriter", "PlayNext").LogPrepender.Write("PlayNext unsuccessful", e, Enumerable.Empty<ohLog.ILogProperty>());
            }
        }

        public async Task PlayLater(IMediaDatum datum)
        {
            await this.PlayLater(new IMediaDatum[] { datum });
        }

        public async Task PlayLater(IEnumerable<IMediaDatum> datums)
        {
            try
            {
                await this.InsertEnd(datums, false);
            }
            catch (Exception e)
            {
                this.log.With("StandardPlaylistWriter", "PlayLater").LogPrepender.Write("PlayLater unsuccessful", e, Enumerable.Empty<ohLog.ILogProperty>());
            }
        }

        /// <summary>
        /// Replaces the whole playlist so that the prior items come before the chosen ones. For
        /// example, with prior [A,B] and chosen [C,D], the playlist becomes C,D and then A,B,C,D.
        /// </summary>
        public async Task PlayFromHere(IEnumerable<IMediaDatum> datumsToPlayFrom, IEnumerable<IMediaDatum> priorDatumsFromParentCollection)
        {
            try
            {
                await this.DeleteAll();

                await this.InsertBeginning(datumsToPlayFrom, true);
                // Inserted at the beginning after the chosen items, so they end up ahead of them
                // without starting playback.
                await this.InsertBeginning(priorDatumsFromParentCollection, false);
            }
            catch (Exception e)
            {
                this.log.LogPrepender.Write("PlayFromHere unsuccessful", e, Enumerable.Empty<ohLog.ILogProperty>());
            }
        }

        public Task Delete(IMediaPreset preset)
        {
            var presets = new List<IMediaPreset>() { preset };
            return this.DoDelete(presets);
        }

        /// <summary>
        /// Deletes in reverse of the given order, one at a time. An empty sequence makes DoDelete
        /// throw when it calls First.
        /// </summary>
        public Task Delete(IEnumerable<IMediaPreset> presets)
        {
            var mediaPresets = presets.Reverse().ToList();
            return this.DoDelete(mediaPresets);
        }

        /// <summary>
        /// Deletes the first preset and only then recurses on the rest. If a delete fails, the
        /// OnlyOnRanToCompletion continuation is cancelled, the remaining presets are left in
        /// place, and the awaited task ends cancelled.
        /// </summary>
        private async Task DoDelete(IEnumerable<IMediaPreset> presets)
        {
            var preset = presets.First();
            await this.playlistWriter.Delete(preset.CreateIdentifier()).ContinueWith(async (idTask) =>
            {
                var presetCount = presets.Count();
                if (presetCount > 1)
                {
                    await this.DoDelete(presets.Skip(1));
                }
            }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
        }

        public async Task DeleteAll()
        {
            await this.playlistWriter.DeleteAll();
        }

        public async Task Reorder(IMediaPreset afterPreset, IMediaPreset mediaPreset)
        {
            await this.Reorder(afterPreset, new List<IMediaPreset>() { mediaPreset });
        }

        public async Task Reorder(IMediaPreset afterPreset, IEnumerable<IMediaPreset> mediaPresetList)
        {
            // A null afterPreset passes a null identifier, the same value InsertBeginning uses for
            // the start of the playlist.
            await this.DoReorder(afterPreset?.CreateIdentifier(), mediaPresetList.ToList());
        }

        /// <summary>
        /// Moves each preset by deleting it and reinserting it by URL after afterId, without
        /// starting playback. As with DoDelete, a failed step cancels the rest.
        /// </summary>
        private async Task DoReorder(IMediaPresetIdentifier afterId, IEnumerable<IMediaPreset> presets)
        {
            if (presets.Any())
            {
                var mediaPreset = presets.First();

                var url = mediaPreset[this.tagManager.Audio.Uri]?.Value;
                Do.Assert(!string.IsNullOrWhiteSpace(url));

                await this.playlistWriter.Delete(mediaPreset.CreateIdentifier()).ContinueWith(async (task1) =>
                {
                    await this.playlistWriter.Insert(afterId, url, mediaPreset, false).ContinueWith(async (task2) =>
                    {
                        // The new identifier of the reinserted preset becomes the anchor for the
                        // next one, so the moved presets stay in list order.
                        await this.DoReorder(task2.Result, presets.Skip(1));
                    }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
                }, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap();
            }
        }

        /// <summary>
        /// Passed straight through from the playlist writer.
        /// </summary>
        public uint TracksMax
        {
            get
            {
                return this.playlistWriter.TracksMax;
            }
        }

        /// <summary>
        /// Inserts the first item after afterId and then recurses on the rest. The list is copied
        /// once with ToList, so the retry and completion callbacks work on a stable copy.
        /// </summary>
        private async Task Insert(IMediaPresetIdentifier afterId, IEnumerable<IMediaDatum> datums, bool startPlaying)
        {
            if (datums.Any())
            {
                var datumList = datums.ToList();
                var datum = datumList.First();
                Do.Assert(this.IsPlayable(datum));
                var url = datum[this.tagManager.Audio.Uri]?.Value;
                Do.Assert(!string.IsNullOrWhiteSpace(url));

                await this.playlistWriter.Insert(afterId, url, datum, startPlaying).ContinueWith(async (idTask) =>
                {
                    await this.RepeatInsert(idTask, datumList, async () =>
                    {
                        // Retry after making room repeats the first item with the same anchor and
                        // the same startPlaying flag.
                        await this.Insert(afterId, datumList, startPlaying);
                    },
                    async () =>
                    {
                        // The remaining items are anchored on the identifier just returned, and
                        // startPlaying is false, so only the first item can start playback.
                        await this.Insert(idTask.Result, datumList.Skip(1), false);
                    });
                }).Unwrap();
            }
        }

        private async Task InsertNext(IEnumerable<IMediaDatum> datums, bool startPlaying)
        {
            if (datums.Any())
            {
                var datumList = datums.ToList();
                var datum = datumList.First();
                Do.Assert(this.IsPlayable(datum));
                var url = datum[this.tagManager.Audio.Uri]?.Value;
                Do.Assert(!string.IsNullOrWhiteSpace(url));

                // Only the first item uses the writer's InsertNext; the rest go through Insert,
                // chained after it.
                await this.playlistWriter.InsertNext(url, datum, startPlaying).ContinueWith(async (idTask) =>
                {
                    await this.RepeatInsert(idTask, datumList, async () =>
                    {
                        await this.InsertNext(datumList, startPlaying);
                    },
                    async () =>
                    {
                        await this.Insert(idTask.Result, datumList.Skip(1), false);
                    });
                }).Unwrap();
            }
        }

        private async Task InsertBeginning(IEnumerable<IMediaDatum> datums, bool startPlaying)
        {
            await this.Insert(null, datums, startPlaying);
        }

        private async Task InsertEnd(IEnumerable<IMediaDatum> datums, bool startPlaying)
        {
            if (datums.Any())
            {
                var datumList = datums.ToList();
                var datum = datumList.First();
                Do.Assert(datum != null);
                Do.Assert(this.IsPlayable(datum));
                var url = datum[this.tagManager.Audio.Uri]?.Value;
                Do.Assert(!string.IsNullOrWhiteSpace(url));

                await this.playlistWriter.InsertEnd(url, datum, startPlaying).ContinueWith(async (idTask) =>
                {
                    await this.RepeatInsert(idTask, datumList, async () =>
                    {
                        await this.InsertEnd(datums, startPlaying);
                    },
                    async () =>
                    {
                        await this.Insert(idTask.Result, datumList.Skip(1), false);
                    });
                }).Unwrap();
            }
        }

        /// <summary>
        /// Chooses between retrying and continuing by how the insert task ended. A fault that is
        /// not PlaylistFullException makes Handle throw an AggregateException, which reaches the
        /// public method's catch block.
        /// </summary>
        private async Task RepeatInsert(Task<IMediaPresetIdentifier> task, List<IMediaDatum> datums, Func<Task> retry, Func<Task> complete)
        {
            if (task.IsFaulted)
            {
                var shouldRetry = false;
                task.Exception.Flatten().Handle(e =>
                {
                    if (e is PlaylistFullException) 
                    {
                        shouldRetry = true;
                        return true;
                    }
                    return false;
                });
                if (shouldRetry)
                {
                    // Asks for room for every item not yet inserted, the current one included, so
                    // with 3 items left it requests 3. The continuation has no options, so the
                    // retry runs even if making room fails.
                    await this.playlistWriter.MakeRoomForInsert((uint)datums.Count()).ContinueWith(async (t) =>
                    {
                        await retry();
                    }).Unwrap();
                }
            }
            else
            {
                // The insert succeeded, so the next item can be anchored on its result.
                await complete();
            }
        }

        /// <summary>
        /// Accepts an item that has no types, or exactly one type equal to Episode. An item typed
        /// [Episode] passes, while [Episode, X] or [X] fails.
        /// </summary>
        private bool IsPlayable(IMediaDatum datum)
        {
            var types = datum.Type;
            return (!types.Any() || (types.Count() == 1 && types.First() == this.tagManager.Audio.Episode));
        }
    }
}
