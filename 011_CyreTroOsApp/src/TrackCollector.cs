using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Collects playable tracks from one or more library items by expanding containers depth-first
    /// on the owning thread, stopping at policy.MaxTracks or on cancellation.
    /// </summary>
    public class TrackCollector : ITrackCollector
    {
        private bool disposed;
        /// <summary>
        /// Containers are read in reads of at most 50 items; a container of 120 items becomes reads
        /// of 50, 50 and 20.
        /// </summary>
        private const uint kChunkSize = 50;
        private readonly IWatchableThread thread;
        private readonly ITrackCollectorPolicy policy ;
        private readonly CancellationTokenSource tokenSource;

        public TrackCollector(IWatchableThread thread, ITrackCollectorPolicy policy)
        {
            this.thread                = thread;
            this.policy                = policy;
            this.tokenSource           = new CancellationTokenSource();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancelling before disposing the source makes pending collections observe cancellation
        /// rather than touching a disposed source.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing == true)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                disposed = true;
            }
        }
        public void Cancel()
        {
            tokenSource.Cancel();
        }
        public Task<IEnumerable<IMediaDatum>> Collect(IProxyMediaEndpoint mediaEndpoint, IMediaDatum datum, CancellationToken token, string[] locale)
        {
            return Collect(mediaEndpoint, new IMediaDatum[] { datum }, token, locale);
        }
        /// <summary>
        /// The returned task completes with the collected tracks, is cancelled, or faults if the
        /// session cannot be created or reports an error.
        /// </summary>
        public Task<IEnumerable<IMediaDatum>> Collect(IProxyMediaEndpoint mediaEndpoint, IEnumerable<IMediaDatum> datums, CancellationToken token, string[] locale)
        {
            Do.Assert(mediaEndpoint != null);
            // Collect throws once disposed because the internal token source no longer exists.
            if (disposed)
            {
                throw new InvalidOperationException("Collector has been disposed");
            }
            CancellationToken collectionToken = CancellationToken.None;
            CancellationTokenSource linkedTokenSource = null;
            // if the incoming token is CancellationToken.None we can use our own token alone
            if ( token == CancellationToken.None )
            {
                collectionToken = tokenSource.Token;
            }
            else // the incoming token is real so we must link to it
            {
                linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, tokenSource.Token);
                collectionToken = linkedTokenSource.Token;
            }
            
            // The result is delivered through this completion source because the work runs later
            // on the watchable thread and finishes in callbacks.
            var tcs = new TaskCompletionSource<IEnumerable<IMediaDatum>>();
            thread.Schedule(() => { Collect(tcs, mediaEndpoint, datums, collectionToken, locale); });
            // dispose the linked token source when we are done
            if (linkedTokenSource != null)
            {
                // The linked source must live until the collection finishes, so it is only
                // released after the task completes in any way.
                tcs.Task.ContinueWith((_) => { linkedTokenSource.Dispose(); });
            }
            return tcs.Task;
        }
        /// <summary>
        /// This overload must run on the watchable thread; it owns the session and disposes it on
        /// every exit path after creation.
        /// </summary>
        private void Collect(TaskCompletionSource<IEnumerable<IMediaDatum>> tcs, IProxyMediaEndpoint mediaEndpoint, IEnumerable<IMediaDatum> datums, CancellationToken token, string[] locale)
        {
            thread.Assert();
            // Create a session using a unique session name, returning the session
            mediaEndpoint.CreateSession("TrackCollector.Start",
                session =>
                {
                    // if we've been cancelled we won't have a session! so return early
                    if ( tokenSource.IsCancellationRequested )
                    {
                        session?.Dispose();
                        tcs.SetCanceled();
                        return;
                    }
                    // returns null if session creation failed
                    if (session == null)
                    {
                        tcs.SetException(new Exception("Failed to create session"));
                        return;
                    }
                    // A session error faults the task; if a result was already set, setting the
                    // exception again throws.
                    session.Error = (e) => {
                        session.Dispose();
                        tcs.SetException(new Exception("SessionError"));
                        };
                    // Expansion starts from an empty result list and the completion callback
                    // reports whether the track limit cut it short.
                    Expand(tcs, session, policy, datums, (cancelled, results) => {
                        session.Dispose();               
                        // Only the collector's own cancellation turns a finished expansion into a
                        // cancelled task; a hit track limit still yields results.
                        if (!tokenSource.IsCancellationRequested)
                        {
                            tcs.SetResult(results);
                            return;
                        }
                        tcs.SetCanceled();
                        }, token, new List<IMediaDatum>());
                }, locale);
        }

        /// <summary>
        /// Processes the head of datumList and recurses on the tail, so results keep the input
        /// order with each container's contents in place of the container.
        /// </summary>
        private void Expand(TaskCompletionSource<IEnumerable<IMediaDatum>> tcs, IMediaEndpointSession session, ITrackCollectorPolicy policy, IEnumerable<IMediaDatum> datumList, Action<bool, IEnumerable<IMediaDatum>> completed, CancellationToken token, IEnumerable<IMediaDatum> results )
        {
            // Cancellation is checked before each step so no further browsing starts once the
            // token fires.
            if (token.IsCancellationRequested)
            {
                session.Dispose();
                tcs.SetCanceled();
                return;
            }
            
            var datum = datumList.FirstOrDefault();
            // An empty list ends this level and hands the accumulated results back to the caller.
            if (datum == null)
            {
                completed(false, results);
                return;
            }
            
            // if the policy understands this datum, create a snapshot of it's contents, then process it
            //   - for each datum
            //     if the datum is playable, it can be added directly to 'results' 
            //     if the datum can be expanded (i.e. it is a container) it must be expanded 
            //     (by creating a snapshot of it), and by considering each datum in the container in the same 
            //     way.
            // if the policy does not understand this datum, recur immediately, passing in the next one.

            if (policy.CanExpand(datum) == true)
            {
                // cts cancels the reads of one browse batch, and linked joins it to the caller
                // token; both are recreated each time Browse reports new contents.
                ResetableCancellationTokenSource cts = new ResetableCancellationTokenSource();
                CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Browse may call back more than once, and the task can only be cancelled once, so
                // this flag guards SetCanceled.
                bool setCancellationToken = false;
                session.Browse(datum, () => {
                    // session can become cancelled between calls to browse
                    // if it has, setting the result again will throw
                    if (linked == null)
                    {
                        return;
                    }
                    if (linked.Token.IsCancellationRequested)
                    {
                        // only set the result to cancelled if the browsing cancellation wasn't the original cause
                        if (token.IsCancellationRequested)
                        {
                            // only call SetCancelled() once
                            if(!setCancellationToken)
                            {
                                setCancellationToken = true;
                                tcs.SetCanceled();
                            }
                        }
                        return;
                    }
                    // reset cts to cancel most read frags after reading the first one
                    cts.Reset();
                    // create new linked cts for each batch of reads
                    if (linked != null)
                    {
                        linked.Dispose();
                    }
                    linked = CancellationTokenSource.CreateLinkedTokenSource(token, cts.Token);
                    var snapshot = session.Snapshot;
                    var linkedToken = linked.Token;
                    // The caller token is passed here, so the chunked reads follow the overall
                    // collection rather than the per-batch source.
                    ReadSnapshotChunked(snapshot, kChunkSize, token,
                        (fragment) => {
                                // session may have cancelled and be disposed by now
                            if (linkedToken.IsCancellationRequested)
                            {
                                // only set the result to cancelled if the browsing cancellation wasn't the original cause
                                if (token.IsCancellationRequested)
                                {
                                    // only call SetCancelled() once
                                    if(!setCancellationToken)
                                    {
                                        setCancellationToken = true;
                                        tcs.SetCanceled();
                                    }
                                }
                                return;
                            }
                            else
                            {
                                cts.Dispose();
                                if ( linked != null )
                                {
                                    linked.Dispose();
                                    linked = null;
                                }
                                // The container's contents are expanded first; only if that did
                                // not hit the track limit does expansion continue with the
                                // container's siblings.
                                this.Expand(tcs, session, policy, fragment.Data, (cancelled, collected) => {
                                    if (!cancelled)
                                    {
                                        this.Expand(tcs, session, policy, datumList.Skip(1).ToArray(), completed, token, collected );
                                        return;
                                    }
                                    completed(true, collected);
                                }, token, results);
                            }
                        });
                });
            }
            // can't expand so add this datum to our list of results and try again with the next
            else
            {
                // Runs of non-container items are handled in a loop rather than by recursion, so a
                // long flat list does not deepen the call stack.
                var workingData = datumList;
                var workingResults = new List<IMediaDatum>(results);
                while (policy.CanExpand(datum) == false)
                {
                    if (token.IsCancellationRequested)
                    {
                        session.Dispose();
                        tcs.SetCanceled();
                        return;
                    }
                    if (policy.CanPlay(datum))
                    {
                        workingResults.Add(datum);
                    }
                    // Have we gathered enough tracks?
                    if (policy.MaxTracks <= workingResults.Count())
                    {
                        completed(true, workingResults);
                        return;
                    }
                    workingData = workingData.Skip(1).ToArray();
                    datum = workingData.FirstOrDefault();
                    if (datum == null)
                    {
                        completed(false, workingResults );
                        return;
                    }
                }
                // The loop stops at the next container, which is expanded by calling back into
                // Expand with the results so far.
                Expand(tcs, session, policy, workingData, completed, token, workingResults );
            }
        }
        /// <summary>
        /// Issues all chunk reads at once and calls back once, on the owning thread, with every
        /// item joined in index order and offset 0.
        /// </summary>
        private void ReadSnapshotChunked(IWatchableSnapshot<IMediaDatum> snapshot, uint maxChunkSize, CancellationToken token, Action<IWatchableFragment<IMediaDatum>> callback)
        {
            uint index = 0;
            uint remaining = snapshot.Total;
            List<Task<IWatchableFragment<IMediaDatum>>> tasks = new List<Task<IWatchableFragment<IMediaDatum>>>();
            while (remaining > 0)
            {
                var tcs = new TaskCompletionSource<IWatchableFragment<IMediaDatum>>();

                uint toGo = Math.Min(remaining, maxChunkSize);
                    snapshot.Read(index, toGo, token, (frag) =>
                    {
                        // null later in the collection implies we've iterated past the end, so only the datums before it are kept
                        if (!frag.Data.Any( (x) => { return x == null;} ))
                        {
                            tcs.SetResult(frag);
                        }
                        else
                        {
                            tcs.SetResult(new WatchableFragment<IMediaDatum>(frag.Index, frag.Data.TakeWhile(x => x != null)));
                        }
                    });
                tasks.Add(tcs.Task);
                index += toGo;
                remaining -= toGo;
            }
            // schedule the callback to be called on our thread
            Task.WhenAll(tasks).ContinueWith((_) =>
            {
                // Results are combined in the order of the task list, which matches ascending read
                // index, not completion order.
                var contents = tasks.SelectMany(x => x.Result.Data).ToArray();
                thread.Schedule(() =>
                {
                    callback(new WatchableFragment<IMediaDatum>(0, contents));
                });
            });
        }
    }
}
