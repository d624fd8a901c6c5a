/*
 * Tests the watchable primitives on a WatchableThread that drops its errors. A Recorder watcher
 * adds each callback, prefixed with its name, to a list that several recorders can share, and
 * notes the managed thread id. A test can then check both how calls interleave across watchers and
 * which thread ran them. One test drives a Watchable value and the other a WatchableOrdered list
 * inside a single Execute, then compares the recorded calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CyreTro.Os.App;
using Xunit;

namespace AppTests.CyreTroOsApp
{
    public class WatchableTests : IDisposable
    {
        /// <summary>
        /// Errors raised on the thread are dropped; Dispose ends the thread after each test.
        /// </summary>
        private readonly WatchableThread iThread = new WatchableThread(e => { });

        public void Dispose()
        {
            iThread.Dispose();
        }

        private class Recorder<T> : IWatcher<T>, IOrderedWatcher<T>
        {
            private readonly string iName;
            public readonly List<string> Calls;
            /// <summary>
            /// Holds one thread id per call made on this recorder, so tests can check every
            /// callback ran on the watchable thread.
            /// </summary>
            public readonly List<int> Threads = new List<int>();

            public Recorder(string aName, List<string> aCalls)
            {
                iName = aName;
                Calls = aCalls;
            }

            private void Add(string aCall)
            {
                Calls.Add(iName + ":" + aCall);
                Threads.Add(Thread.CurrentThread.ManagedThreadId);
            }

            public void ItemOpen(string aId, T aValue) { Add("open " + aValue); }
            public void ItemUpdate(string aId, T aValue, T aPrevious) { Add(string.Format("update {0} from {1}", aValue, aPrevious)); }
            public void ItemClose(string aId, T aValue) { Add("close " + aValue); }
            public void OrderedOpen() { Add("open"); }
            public void OrderedInitialised() { Add("initialised"); }
            public void OrderedAdd(T aItem, uint aIndex) { Add(string.Format("add {0} at {1}", aItem, aIndex)); }
            public void OrderedMove(T aItem, uint aFrom, uint aTo) { Add(string.Format("move {0} from {1} to {2}", aItem, aFrom, aTo)); }
            public void OrderedRemove(T aItem, uint aIndex) { Add(string.Format("remove {0} at {1}", aItem, aIndex)); }
            public void OrderedClose() { Add("close"); }
        }

        [Fact]
        public void WatchableTellsEachWatcherOfAChangeOnceInOrderOnItsThread()
        {
            var calls = new List<string>();
            var first = new Recorder<int>("first", calls);
            var second = new Recorder<int>("second", calls);
            var watchable = new Watchable<int>(iThread, "volume", 0);
            int threadId = 0;
            var changed = new List<bool>();

            iThread.Execute(() =>
            {
                threadId = Thread.CurrentThread.ManagedThreadId;
                watchable.AddWatcher(first);
                watchable.AddWatcher(second);
                // Update answers whether the value changed: 1 from 0 gives true, 1 again gives
                // false and no callbacks, then 2 gives true.
                changed.Add(watchable.Update(1));
                changed.Add(watchable.Update(1));
                changed.Add(watchable.Update(2));
                // Removing a watcher closes it with the current value, 2, and it hears nothing
                // after that.
                watchable.RemoveWatcher(first);
                changed.Add(watchable.Update(3));
            });

            Assert.Equal(new[] { true, false, true, true }, changed);
            Assert.Equal(new[]
            {
                "first:open 0", "second:open 0",
                "first:update 1 from 0", "second:update 1 from 0",
                "first:update 2 from 1", "second:update 2 from 1",
                "first:close 2",
                "second:update 3 from 2",
            }, calls);
            Assert.All(first.Threads, t => Assert.Equal(threadId, t));
            Assert.All(second.Threads, t => Assert.Equal(threadId, t));
            // Called outside the watchable thread, Update fails its thread assertion and the value
            // stays 3.
            Assert.Throws<AssertionError>(() => watchable.Update(4));
            Assert.Equal(3, watchable.Value);
        }

        [Fact]
        public void OrderedWatchableReportsAddMoveAndRemoveWithIndexes()
        {
            var calls = new List<string>();
            var watcher = new Recorder<string>("w", calls);
            var rooms = new WatchableOrdered<string>(iThread);
            IEnumerable<string> values = null;

            iThread.Execute(() =>
            {
                rooms.Add("Kitchen", 0);
                rooms.Add("Lounge", 1);
                // Added after two items, so the watcher first gets open, the existing items in
                // order, then initialised.
                rooms.AddWatcher(watcher);
                rooms.Add("Attic", 0);
                // After Attic is added at 0 the order is Attic, Kitchen, Lounge, so Lounge moves
                // from 2 to 0.
                rooms.Move("Lounge", 0);
                // The order is now Lounge, Attic, Kitchen, so Kitchen is removed at 2.
                rooms.Remove("Kitchen");
                values = rooms.Values;
            });

            Assert.Equal(new[]
            {
                "w:open", "w:add Kitchen at 0", "w:add Lounge at 1", "w:initialised",
                "w:add Attic at 0",
                "w:move Lounge from 2 to 0",
                "w:remove Kitchen at 2",
            }, calls);
            Assert.Equal(new[] { "Lounge", "Attic" }, values);
        }
    }
}
