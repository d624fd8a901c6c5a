using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.Os.App
{
    public interface IWatcher<T>
    {
        void ItemOpen(string aId, T aValue);
        void ItemUpdate(string aId, T aValue, T aPrevious);
        void ItemClose(string aId, T aValue);
    }

    /// <summary>
    /// A value owned by a watchable thread. Adding a watcher opens it with the current value; each
    /// change then reaches it as an update, on that thread.
    /// </summary>
    public interface IWatchable<T> : IWatchableThread
    {
        string Id { get; }
        T Value { get; }
        void AddWatcher(IWatcher<T> aWatcher);
        void RemoveWatcher(IWatcher<T> aWatcher);
    }

    public interface IWatchableSetting<T> : IWatchable<T>
    {
        bool Set(T aValue);
    }

    /// <summary>
    /// A wrapper that is itself never null, though its Value may be.
    /// </summary>
    public interface INeverNull<T>
    {
        T Value { get; }
    }

    public class NeverNull<T> : INeverNull<T>
    {
        public NeverNull()
        {
        }

        public NeverNull(T aValue)
        {
            Value = aValue;
        }

        public T Value { get; }
    }

    public class WatchableBase : IWatchableThread
    {
        private readonly IWatchableThread iThread;

        protected WatchableBase(IWatchableThread aThread)
        {
            iThread = aThread;
        }

        public IWatchableThread WatchableThread { get { return iThread; } }

        public void Assert()
        {
            iThread.Assert();
        }

        public void Schedule(Action aAction)
        {
            iThread.Schedule(aAction);
        }

        public void Execute(Action aAction)
        {
            iThread.Execute(aAction);
        }
    }

    /// <summary>
    /// Update tells every watcher of a new value once, in the order they were added (skipping one
    /// removed meanwhile), and returns whether the value changed; an equal value tells no one.
    /// </summary>
    public class Watchable<T> : WatchableBase, IWatchable<T>, IDisposable
    {
        private readonly string iId;
        private readonly List<IWatcher<T>> iWatchers = new List<IWatcher<T>>();
        private T iValue;

        public Watchable(IWatchableThread aThread, string aId, T aValue) : base(aThread)
        {
            iId = aId;
            iValue = aValue;
        }

        public string Id { get { return iId; } }

        public T Value { get { return iValue; } }

        public bool Update(T aValue)
        {
            Assert();
            if (EqualityComparer<T>.Default.Equals(iValue, aValue))
            {
                return false;
            }
            var previous = iValue;
            iValue = aValue;
            foreach (var watcher in iWatchers.ToArray().Where(iWatchers.Contains))
            {
                watcher.ItemUpdate(iId, aValue, previous);
            }
            return true;
        }

        public void AddWatcher(IWatcher<T> aWatcher)
        {
            Assert();
            iWatchers.Add(aWatcher);
            aWatcher.ItemOpen(iId, iValue);
        }

        public void RemoveWatcher(IWatcher<T> aWatcher)
        {
            Assert();
            if (iWatchers.Remove(aWatcher))
            {
                aWatcher.ItemClose(iId, iValue);
            }
        }

        public virtual void Dispose()
        {
            iWatchers.Clear();
        }
    }

    public static class WatchableExtensions
    {
        /// <summary>
        /// Calls the action with the current value at once and with each new value after; dispose the
        /// result (on the watchable thread) to stop.
        /// </summary>
        public static IDisposable CreateWatcher<T>(this IWatchable<T> aWatchable, Action<T> aAction)
        {
            return new ActionWatcher<T>(aWatchable, aAction);
        }

        public static IDisposable CreateWatcher<T>(this IWatchable<T> aWatchable, Action<T> aAction, SourceLocation aLocation)
        {
            return new ActionWatcher<T>(aWatchable, aAction);
        }

        /// <summary>
        /// The current value and each change, delivered on the watchable thread.
        /// </summary>
        public static IObservable<T> ToObservable<T>(this IWatchable<T> aWatchable)
        {
            return new WatchableObservable<T>(aWatchable, a => aWatchable.CreateWatcher(a));
        }

        private class ActionWatcher<T> : IWatcher<T>, IDisposable
        {
            private readonly IWatchable<T> iWatchable;
            private readonly Action<T> iAction;
            private bool iDisposed;

            public ActionWatcher(IWatchable<T> aWatchable, Action<T> aAction)
            {
                iWatchable = aWatchable;
                iAction = aAction;
                aWatchable.AddWatcher(this);
            }

            public void ItemOpen(string aId, T aValue)
            {
                iAction(aValue);
            }

            public void ItemUpdate(string aId, T aValue, T aPrevious)
            {
                iAction(aValue);
            }

            public void ItemClose(string aId, T aValue)
            {
            }

            public void Dispose()
            {
                if (!iDisposed)
                {
                    iDisposed = true;
                    iWatchable.RemoveWatcher(this);
                }
            }
        }
    }

    public static class ObservableWatchableExtensions
    {
        /// <summary>
        /// Follows the watchable that aSelect picks for each new source value (the values of the
        /// latest one only); where it picks null, gives aDefault.
        /// </summary>
        public static IObservable<R> SwitchSafe<S, R>(this IObservable<S> aSource, Func<S, IWatchable<R>> aSelect, R aDefault)
        {
            return System.Reactive.Linq.Observable.Switch(System.Reactive.Linq.Observable.Select(aSource, s =>
            {
                var watchable = aSelect(s);
                return watchable == null ? System.Reactive.Linq.Observable.Return(aDefault) : watchable.ToObservable();
            }));
        }

        public static IObservable<IEnumerable<R>> SwitchSafe<S, R>(this IObservable<S> aSource, Func<S, IWatchableOrdered<R>> aSelect, IEnumerable<R> aDefault)
        {
            return System.Reactive.Linq.Observable.Switch(System.Reactive.Linq.Observable.Select(aSource, s =>
            {
                var watchable = aSelect(s);
                return watchable == null ? System.Reactive.Linq.Observable.Return(aDefault) : watchable.ToObservable();
            }));
        }
    }

    /// <summary>
    /// Subscribing adds a watcher on the watchable's thread (waiting for it); after unsubscribing no
    /// value is passed on and the watcher is removed on that thread.
    /// </summary>
    internal class WatchableObservable<T> : IObservable<T>
    {
        private readonly IWatchableThread iThread;
        private readonly Func<Action<T>, IDisposable> iSubscribe;

        public WatchableObservable(IWatchableThread aThread, Func<Action<T>, IDisposable> aSubscribe)
        {
            iThread = aThread;
            iSubscribe = aSubscribe;
        }

        public IDisposable Subscribe(IObserver<T> aObserver)
        {
            var subscription = new Subscription(iThread);
            iThread.Execute(() => subscription.Watcher = iSubscribe(v =>
            {
                if (!subscription.Disposed)
                {
                    aObserver.OnNext(v);
                }
            }));
            return subscription;
        }

        private class Subscription : IDisposable
        {
            private readonly IWatchableThread iThread;

            public Subscription(IWatchableThread aThread)
            {
                iThread = aThread;
            }

            public IDisposable Watcher;
            public volatile bool Disposed;

            public void Dispose()
            {
                if (!Disposed)
                {
                    Disposed = true;
                    iThread.Schedule(() => Watcher?.Dispose());
                }
            }
        }
    }

    /// <summary>
    /// Calls the action with the watchable's value now and on every change until disposed.
    /// </summary>
    public class Binding<T> : IDisposable
    {
        private readonly IDisposable iWatcher;

        public Binding(IWatchable<T> aWatchable, Action<T> aAction)
        {
            iWatcher = aWatchable.CreateWatcher(aAction);
        }

        public void Dispose()
        {
            iWatcher.Dispose();
        }
    }
}
