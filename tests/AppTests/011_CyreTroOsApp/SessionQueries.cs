using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace AppTests
{
    /// <summary>
    /// Drives a media endpoint's session as the app's views do: sessions are made and queried on the
    /// watchable thread, and each query is waited for (up to 10 s) until it calls back or fails.
    /// </summary>
    public static class SessionQueries
    {
        /// <summary>
        /// The endpoint a factory's Create makes, waited for as a query is; its failure is thrown
        /// (wrapped in an AggregateException).
        /// </summary>
        public static IProxyMediaEndpoint Created(Action<CancellationToken, Action<IProxyMediaEndpoint>, Action<Exception>> aCreate)
        {
            var created = new TaskCompletionSource<IProxyMediaEndpoint>();
            aCreate(CancellationToken.None, e => created.TrySetResult(e), e => created.TrySetException(e));
            return Wait(created.Task);
        }

        public static IMediaEndpointSession Session(this IProxyMediaEndpoint aEndpoint, IWatchableThread aThread)
        {
            var done = new TaskCompletionSource<IMediaEndpointSession>();
            aThread.Schedule(() => aEndpoint.CreateSession("test", s => done.TrySetResult(s), new[] { "en" }));
            return Wait(done.Task);
        }

        public static IWatchableSnapshot<IMediaDatum> Query(this IMediaEndpointSession aSession, IWatchableThread aThread, Action<Action> aQuery)
        {
            var done = new TaskCompletionSource<IWatchableSnapshot<IMediaDatum>>();
            aThread.Schedule(() =>
            {
                aSession.Error = e => done.TrySetException(e);
                aQuery(() => done.TrySetResult(aSession.Snapshot));
            });
            return Wait(done.Task);
        }

        public static IMediaDatum[] Read(this IWatchableSnapshot<IMediaDatum> aSnapshot, uint aIndex, uint aCount)
        {
            var done = new TaskCompletionSource<IMediaDatum[]>();
            aSnapshot.Read(aIndex, aCount, CancellationToken.None, f => done.TrySetResult(f.Data.ToArray()));
            return Wait(done.Task);
        }

        public static T Wait<T>(Task<T> aTask)
        {
            if (!aTask.Wait(TimeSpan.FromSeconds(10)))
            {
                throw new TimeoutException();
            }
            return aTask.Result;
        }
    }
}
