/*
 * Helpers over snapshots. Sort builds an ordered view on the thread pool. ReadChunked reads a
 * whole snapshot by splitting it into ranges, starting every range read through the callback-based
 * Read at once, and joining the results in index order.
 */
using CyreTro.Os.App;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.MediaEndpoint.Support
{
    public static class SnapshotExtensions
    {
        public static Task<IWatchableSnapshot<IMediaDatum>> Sort(this IWatchableSnapshot<IMediaDatum> aSnapshot, IComparer<IMediaDatum> aComparer,
            CancellationToken aCancellationToken)
        {
            return Task.Run<IWatchableSnapshot<IMediaDatum>>(() =>
                new OrderedWatchableSnapshot(aSnapshot, aComparer, aCancellationToken), aCancellationToken);
        }

        public static Task<IEnumerable<T>> ReadChunked<T>(this ISnapshot<T> aSnapshot, uint aMaxChunkSize, CancellationToken aCancellationToken)
        {
            var fetchingTasks = new List<Task<IEnumerable<T>>>();
            var count = aSnapshot.Total;
            uint index = 0;

            // For Total 250 and chunk size 100, this issues reads at (0,100), (100,100) and
            // (200,50). A Total of 0 issues none and yields an empty sequence. aMaxChunkSize must
            // be above zero when Total is not, or count never falls.
            while (count > 0)
            {
                var chunkSize = Math.Min(count, aMaxChunkSize);
                fetchingTasks.Add(aSnapshot.ReadChunk(index, chunkSize, aCancellationToken));

                count -= chunkSize;
                index += chunkSize;
            }

            return
                Task.WhenAll(fetchingTasks).ContinueWith(t =>
                    {
                        // A cancelled read gives a null result rather than a cancelled task. A
                        // failure rethrows the base exception of the combined fault.
                        if (t.IsCanceled)
                        {
                            return null;
                        }
                        if (t.IsFaulted)
                        {
                            throw t.Exception.GetBaseException();
                        }

                        // SelectMany follows the order of fetchingTasks, so chunks join in index
                        // order whatever order they finished in.
                        return fetchingTasks.SelectMany(x => x.Result);
                    },
                        aCancellationToken);
        }

        private static Task<IEnumerable<T>> ReadChunk<T>(this ISnapshot<T> aSnapshot, uint aIndex, uint aCount, CancellationToken aCancellationToken)
        {
            var tcs = new TaskCompletionSource<IEnumerable<T>>(aCancellationToken);

            if (aIndex + aCount > aSnapshot.Total)
            {
                tcs.SetException(new ArgumentException("Attempt to read index " + aIndex + " and count " + aCount + " from snapshot with total " + aSnapshot.Total));
            }

            // The three callbacks complete the task with the fragment's data, with the reported
            // error, or with a SnapshotModifiedException.
            aSnapshot.Read(aIndex, aCount, aCancellationToken,
                fragment => tcs.SetResult(fragment.Data),
                error => tcs.SetException(error),
                () => tcs.SetException(new SnapshotModifiedException()));

            return tcs.Task;
        }
    }
}
