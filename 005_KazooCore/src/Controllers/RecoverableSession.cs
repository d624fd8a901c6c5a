/*
 * Runs list, browse, link and search queries against one media endpoint through a single cached
 * session, and makes the session again and reruns the query when it fails. Each public query
 * method wraps its session call in a lambda and passes it to Run. Run numbers the query, keeps its
 * error list and drives each attempt through the static Query helper. The session field and the
 * query counter are shared by all queries, so starting a new query silences every later callback
 * of the one before. Dispose stops all further callbacks and releases the session.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace Kazoo.Core.Controllers
{
    /// <summary>
    /// A session query whose snapshot goes to the callback; failures that cannot be recovered go
    /// to the error callback.
    /// </summary>
    public interface IRecoverableSession : IDisposable
    {
        void List(ITag aTag, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError);
        void Browse(IMediaDatum aDatum, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError);
        void Link(ITag aTag, string aValue, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError);
        void Search(string aValue, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError);
        void Search(ITag aTag, string aValue, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError);
    }

    public interface IDisposableSessionController : IDisposable
    {
        void GenerateSnapshot();
    }

    /// <summary>
    /// A session on an endpoint that is made again when it fails (no session, a failed query or a
    /// failed read), and the last query run again on it, up to aAttempts times in all; then the
    /// errors go to the query's error callback. A new query replaces the one before. Used on the
    /// watchable thread.
    /// </summary>
    public class RecoverableSession : IRecoverableSession
    {
        private readonly IProxyMediaEndpoint iEndpoint;
        private readonly string iId;
        private readonly string[] iLocale;
        private readonly int iAttempts;
        private IMediaEndpointSession iSession;
        /// <summary>
        /// Number of the latest query; a callback whose captured number differs is stale and does
        /// nothing.
        /// </summary>
        private int iQuery;
        private bool iDisposed;

        public RecoverableSession(IProxyMediaEndpoint aEndpoint, string aId, string[] aLocale, int aAttempts)
        {
            iEndpoint = aEndpoint;
            iId = aId;
            iLocale = aLocale;
            iAttempts = aAttempts;
        }

        public void List(ITag aTag, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError)
        {
            Run((s, c) => s.List(aTag, c), aCallback, aError);
        }

        public void Browse(IMediaDatum aDatum, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError)
        {
            Run((s, c) => s.Browse(aDatum, c), aCallback, aError);
        }

        public void Link(ITag aTag, string aValue, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError)
        {
            Run((s, c) => s.Link(aTag, aValue, c), aCallback, aError);
        }

        public void Search(string aValue, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError)
        {
            Run((s, c) => s.Search(aValue, c), aCallback, aError);
        }

        public void Search(ITag aTag, string aValue, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError)
        {
            // The tagged search form calls the session's Match, not its Search.
            Run((s, c) => s.Match(aTag, aValue, c), aCallback, aError);
        }

        private void Run(Action<IMediaEndpointSession, Action> aQuery, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<AggregateException> aError)
        {
            // Pre-increment gives this query its own number; any later Run raises iQuery, so
            // current() turns false for this one.
            var query = ++iQuery;
            var errors = new List<Exception>();
            Func<bool> current = () => !iDisposed && query == iQuery;

            Action attempt = null;
            // Each failure is recorded and the session is dropped before the next attempt. With
            // aAttempts = 3, failures one and two retry and the third reports all three errors in
            // one AggregateException; an aAttempts of 0 or 1 reports on the first failure.
            Action<Exception> failed = e =>
            {
                if (!current())
                {
                    return;
                }
                errors.Add(e);
                DisposeSession();
                if (errors.Count < iAttempts)
                {
                    attempt();
                }
                else
                {
                    aError(new AggregateException(errors));
                }
            };
            attempt = () =>
            {
                // A session kept from an earlier query is reused; a new one is asked for only
                // after DisposeSession has cleared the field.
                if (iSession != null)
                {
                    Query(iSession, aQuery, aCallback, failed, current);
                    return;
                }
                iEndpoint.CreateSession(iId, s =>
                {
                    // A session that arrives after the query was superseded or the object disposed
                    // is disposed at once instead of being stored.
                    if (!current())
                    {
                        s?.Dispose();
                        return;
                    }
                    if (s == null)
                    {
                        failed(new Exception("No session on " + iEndpoint.Id));
                        return;
                    }
                    iSession = s;
                    Query(s, aQuery, aCallback, failed, current);
                }, iLocale);
            };
            attempt();
        }

        private static void Query(IMediaEndpointSession aSession, Action<IMediaEndpointSession, Action> aQuery, Action<IWatchableSnapshot<IMediaDatum>> aCallback, Action<Exception> aFailed, Func<bool> aCurrent)
        {
            // This query's failure handler is assigned before the query runs, so errors raised on
            // a reused session reach the newest query.
            aSession.Error = aFailed;
            aQuery(aSession, () =>
            {
                if (aCurrent())
                {
                    // The snapshot is read from the session when the query signals completion, and
                    // is dropped if the query is no longer current.
                    aCallback(aSession.Snapshot);
                }
            });
        }

        private void DisposeSession()
        {
            if (iSession != null)
            {
                iSession.Dispose();
                iSession = null;
            }
        }

        public void Dispose()
        {
            // Setting the flag first makes current() false, so pending callbacks neither report
            // nor store a late session.
            iDisposed = true;
            DisposeSession();
        }
    }

    public static class RecoverableSessionExtensions
    {
        public static RecoverableSession CreateRecoverableSession(this IProxyMediaEndpoint aEndpoint, string aId, string[] aLocale, int aAttempts)
        {
            return new RecoverableSession(aEndpoint, aId, aLocale, aAttempts);
        }
    }
}
