/*
 * Tests SessionListController and SessionSearchController against Endpoint, an in-memory
 * IProxyMediaEndpoint whose sessions answer each query synchronously. A queue of flags decides,
 * query by query, whether a session reports an error through its Error callback or sets an empty
 * NullSnapshot and calls back, and Model records each snapshot the controller passes on. The list
 * test traces retries on new sessions and the single error report once three attempts fail; the
 * search test checks which session call each search constructor makes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core.Controllers;
using Xunit;

namespace AppTests.KazooCore
{
    public class SessionControllerTests
    {
        private static readonly ITagManager kTags = new TagManager();

        // A media server whose sessions fail while failures are queued, each query answering at once.
        private class Endpoint : IProxyMediaEndpoint
        {
            /// <summary>
            /// Each dequeued true fails one query; false or an empty queue lets it succeed.
            /// </summary>
            public readonly Queue<bool> Fail = new Queue<bool>();
            public readonly List<string> Queries = new List<string>();
            /// <summary>
            /// Counts CreateSession calls, one per session opened.
            /// </summary>
            public int Sessions;
            public string Id => "server";
            public string Name => "Server";
            public string ManufacturerName => string.Empty;
            public IEnumerable<string> Attributes => new[] { "Browse", "List" };
            /// <summary>
            /// Calls back at once with a new Session; aId and aLocale are ignored.
            /// </summary>
            public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale) { Sessions++; aCallback(new Session(this)); }
            public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale) { aCallback(Enumerable.Empty<string>()); }
            public void Dispose() { }

            private class Session : IMediaEndpointSession
            {
                private readonly Endpoint iEndpoint;
                public Session(Endpoint aEndpoint) { iEndpoint = aEndpoint; }
                public IWatchableSnapshot<IMediaDatum> Snapshot { get; private set; }
                /// <summary>
                /// Set by the controller; a failing query calls it, so it must be set before one
                /// runs.
                /// </summary>
                public Action<Exception> Error { private get; set; }
                public void Browse(IMediaDatum aDatum, Action aCallback) { Answer(aCallback, "browse"); }
                public void List(ITag aTag, Action aCallback) { Answer(aCallback, "list " + aTag); }
                public void Link(ITag aTag, string aValue, Action aCallback) { Answer(aCallback, "link " + aTag + " " + aValue); }
                public void Match(ITag aTag, string aValue, Action aCallback) { Answer(aCallback, "match " + aTag + " " + aValue); }
                public void Search(string aValue, Action aCallback) { Answer(aCallback, "search " + aValue); }
                public void Dispose() { }

                private void Answer(Action aCallback, string aQuery)
                {
                    iEndpoint.Queries.Add(aQuery);
                    if (iEndpoint.Fail.Count > 0 && iEndpoint.Fail.Dequeue())
                    {
                        Error(new Exception("server gone"));
                        return;
                    }
                    // On success the snapshot is replaced with an empty one before the callback.
                    Snapshot = new NullSnapshot<IMediaDatum>();
                    aCallback();
                }
            }
        }

        // Stands in for the view model's snapshot reader: records each snapshot the controller hands on.
        private class Model : IUpdateableSessionModel<IMediaDatum>
        {
            public readonly List<IWatchableSnapshot<IMediaDatum>> Snapshots = new List<IWatchableSnapshot<IMediaDatum>>();
            public IWatchable<INeverNull<IWatchableSnapshot<IMediaDatum>>> Snapshot => null;
            public void UpdateSnapshot(IWatchableSnapshot<IMediaDatum> aSnapshot) { Snapshots.Add(aSnapshot); }
        }

        [Fact]
        public void AFailedQueryIsRunAgainOnANewSessionUntilTheAttemptsAreUsed()
        {
            var endpoint = new Endpoint();
            var model = new Model();
            var errors = new List<AggregateException>();
            var list = new SessionListController("list", model, endpoint, kTags.Audio.Album, new[] { "en" }, errors.Add);

            endpoint.Fail.Enqueue(true);
            endpoint.Fail.Enqueue(true);
            // Two queued failures then success: sessions one and two fail and the third answers,
            // giving three sessions, one snapshot and no error.
            list.GenerateSnapshot();

            Assert.Single(model.Snapshots);
            Assert.Empty(errors);
            Assert.Equal(3, endpoint.Sessions);

            // a query that keeps failing reports every failure once its three attempts are used
            foreach (var i in Enumerable.Range(0, 3)) endpoint.Fail.Enqueue(true);
            // All three attempts fail, so no snapshot is added and one AggregateException holds
            // the three failures.
            list.GenerateSnapshot();
            Assert.Single(model.Snapshots);
            Assert.Equal(3, Assert.Single(errors).InnerExceptions.Count);
            list.Dispose();
        }

        [Fact]
        public void ASearchWithinATagMatchesOnTheSessionAndASearchWithoutOneSearchesIt()
        {
            var endpoint = new Endpoint();
            var model = new Model();
            var errors = new List<AggregateException>();

            // With a tag the search runs as Match on that tag; without one it runs as Search.
            new SessionSearchController("search", model, endpoint, kTags.Audio.Artist, "abba", new[] { "en" }, errors.Add).GenerateSnapshot();
            new SessionSearchController("search", model, endpoint, "abba", new[] { "en" }, errors.Add).GenerateSnapshot();

            // Each query string embeds the tag's ToString text.
            Assert.Equal(new[] { "match " + kTags.Audio.Artist + " abba", "search abba" }, endpoint.Queries);
            Assert.Equal(2, model.Snapshots.Count);
            Assert.Empty(errors);
        }
    }
}
