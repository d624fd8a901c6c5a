/*
 * Implements IWatchableSetting by delegating every member to one Watchable created on the given
 * thread. It starts at default(T), so false, zero or null, and each instance carries the same
 * fixed id.
 */
using System;
using CyreTro.Os.App;

namespace Kazoo.Core.Mocking
{
    class MockWatchableSetting<T>: IWatchableSetting<T>
    {
        private Watchable<T> iWatchable;

        public MockWatchableSetting(IWatchableThread aThread)
        {
            iWatchable = new Watchable<T>(aThread, "MockWatchableSetting.Id", default(T));
        }

        /// <summary>
        /// Returns whatever Watchable.Update reports for the new value.
        /// </summary>
        public bool Set(T aValue)
        {
            return iWatchable.Update(aValue);
        }

        public void AddWatcher(IWatcher<T> aWatcher)
        {
            iWatchable.AddWatcher(aWatcher);
        }

        public string Id
        {
            get { return iWatchable.Id; }
        }

        public void RemoveWatcher(IWatcher<T> aWatcher)
        {
            iWatchable.RemoveWatcher(aWatcher);
        }

        public T Value
        {
            get { return iWatchable.Value; }
        }

        public void Assert()
        {
            iWatchable.Assert();
        }

        public void Execute(Action aAction)
        {
            iWatchable.Execute(aAction);
        }

        public void Schedule(Action aAction)
        {
            iWatchable.Schedule(aAction);
        }
    }
}
