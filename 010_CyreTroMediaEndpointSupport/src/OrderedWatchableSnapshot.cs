/*
 * Reads all items of a watchable snapshot once, sorts them with the given comparer, and serves
 * later reads from that sorted in-memory list. The constructor blocks until the data arrives or
 * the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public class OrderedWatchableSnapshot : IWatchableSnapshot<IMediaDatum>
    {
        private List<IMediaDatum> contents;        
        
        public OrderedWatchableSnapshot(IWatchableSnapshot<IMediaDatum> snapshot, IComparer<IMediaDatum> comparer, CancellationToken cancellationToken)
        {
            using (var waitHandle = new AutoResetEvent(false))
            {
                // An empty source skips the Read call and releases the wait at once.
                var altPath = snapshot.Total == 0;

                if (altPath)
                {
                    contents = new List<IMediaDatum>(0);
                    waitHandle.Set();
                }
                else
                {
                    snapshot.Read(0, snapshot.Total, cancellationToken, (aFragment) =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // OrderBy is a stable sort, so items the comparer treats as equal keep
                        // their source order.
                        contents = aFragment.Data.OrderBy(t => t, comparer).ToList();
                        waitHandle.Set();
                    });
                }

                // Cancellation also releases the wait, so the constructor can return before any
                // data arrives.
                IDisposable unRegister = altPath
                    ? null
                    : (IDisposable)cancellationToken.Register(() =>
                    {
                        waitHandle.Set();
                    });

                waitHandle.WaitOne();
                unRegister?.Dispose();
            }
        }
        
        public uint Total => (uint)contents.Count;

        public IEnumerable<uint> Alpha => null;

        public void Read(
            uint index,
            uint count, 
            CancellationToken cancellationToken, 
            System.Action<IWatchableFragment<IMediaDatum>> callback)
        {
            // Answers synchronously from the sorted list; an index past the end yields an empty
            // fragment, and items are passed through unchanged.
            callback(new WatchableFragment<IMediaDatum>(
                    index,
                    contents.Skip((int)index).Take((int)count),
                    t => t
                    ));
        }
    }
}
