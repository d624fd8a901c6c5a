/*
 * Timing and cancellation helpers. SafeTimer turns System.Threading.Timer into a one-shot timer
 * whose lock and armed flag make sure a callback already in flight does nothing after Cancel or
 * Dispose. The other timers build on it. WatchableTimer adds a generation count and runs the
 * action on the watchable thread. ModeratorMaxRate throttles signals and ModeratorWaitUntilQuiet
 * debounces them. Poller rearms it after each poll, and Watchdog rearms it on each sign of life.
 * The file also holds resettable and per-item cancellation sources and a queue that runs actions
 * one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A one-shot timer: FireIn (re)arms it, Cancel and Dispose disarm it. The action runs on a pool
    /// thread; once disposed it never runs.
    /// </summary>
    public class SafeTimer : IDisposable
    {
        private readonly object iLock = new object();
        private readonly Action iAction;
        private readonly Timer iTimer;
        private bool iDisposed;
        private bool iArmed;

        public SafeTimer(Action aAction)
        {
            iAction = aAction;
            // Created with no due time, so the timer stays idle until FireIn.
            iTimer = new Timer(Fire);
        }

        public void FireIn(TimeSpan aTime)
        {
            lock (iLock)
            {
                if (!iDisposed)
                {
                    iArmed = true;
                    // A negative time is clamped to zero, and an infinite period makes the timer
                    // one-shot. Calling again replaces the earlier due time.
                    iTimer.Change(aTime < TimeSpan.Zero ? TimeSpan.Zero : aTime, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void FireIn(uint aMilliseconds)
        {
            FireIn(TimeSpan.FromMilliseconds(aMilliseconds));
        }

        public void FireIn(int aMilliseconds)
        {
            FireIn(TimeSpan.FromMilliseconds(aMilliseconds));
        }

        public void Cancel()
        {
            lock (iLock)
            {
                // iArmed is cleared even after disposal, so a callback in flight still does
                // nothing.
                iArmed = false;
                if (!iDisposed)
                {
                    iTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        private void Fire(object aState)
        {
            lock (iLock)
            {
                // A callback the timer had already queued when Cancel or Dispose ran finds iArmed
                // false or iDisposed true and returns.
                if (iDisposed || !iArmed)
                {
                    return;
                }
                // Disarming before the action runs means a FireIn made from inside the action arms
                // a fresh shot.
                iArmed = false;
            }
            // The action runs outside the lock, so a long action does not block FireIn or Cancel
            // on other threads.
            iAction();
        }

        public void Dispose()
        {
            lock (iLock)
            {
                // Repeated Dispose calls do nothing after the first.
                if (!iDisposed)
                {
                    iDisposed = true;
                    iTimer.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// A one-shot timer whose action runs on the watchable thread, and not at all if cancelled or
    /// disposed before it gets there.
    /// </summary>
    public class WatchableTimer : IDisposable
    {
        private readonly IWatchableThread iThread;
        private readonly Action iAction;
        private readonly SafeTimer iTimer;
        /// <summary>
        /// Each FireIn and Cancel raises this count. A scheduled run goes ahead only if the count
        /// has not changed since the timer fired. For example, if the timer fires at count 3 and
        /// FireIn then makes it 4, the stale run is skipped and the new arming fires later.
        /// </summary>
        private int iGeneration;
        /// <summary>
        /// Volatile because it is set by the caller but read inside the scheduled lambda on the
        /// watchable thread.
        /// </summary>
        private volatile bool iDisposed;

        public WatchableTimer(IWatchableThread aThread, Action aAction)
        {
            iThread = aThread;
            iAction = aAction;
            iTimer = new SafeTimer(Fire);
        }

        public void FireIn(TimeSpan aTime)
        {
            Interlocked.Increment(ref iGeneration);
            iTimer.FireIn(aTime);
        }

        public void FireIn(uint aMilliseconds)
        {
            FireIn(TimeSpan.FromMilliseconds(aMilliseconds));
        }

        public void Cancel()
        {
            Interlocked.Increment(ref iGeneration);
            iTimer.Cancel();
        }

        private void Fire()
        {
            // Captured on the pool thread when the timer fires, then compared on the watchable
            // thread.
            var generation = iGeneration;
            iThread.Schedule(() =>
            {
                if (!iDisposed && generation == iGeneration)
                {
                    iAction();
                }
            });
        }

        public void Dispose()
        {
            iDisposed = true;
            iTimer.Dispose();
        }
    }

    public interface IModerator : IDisposable
    {
        void Signal();
    }

    /// <summary>
    /// Runs the action at most once per period: a signal in a quiet period runs it at once, signals
    /// during the period run it once more at the period's end.
    /// </summary>
    public class ModeratorMaxRate : IModerator
    {
        private readonly object iLock = new object();
        private readonly Action iAction;
        private readonly TimeSpan iPeriod;
        private readonly SafeTimer iTimer;
        private bool iRunning;
        private bool iPending;

        public ModeratorMaxRate(uint aMilliseconds, Action aAction) : this((int)aMilliseconds, aAction)
        {
        }

        public ModeratorMaxRate(int aMilliseconds, Action aAction)
        {
            iAction = aAction;
            iPeriod = TimeSpan.FromMilliseconds(aMilliseconds);
            iTimer = new SafeTimer(Elapsed);
        }

        /// <summary>
        /// If a signal arrives at time 0 with a period of 100 ms, the action runs at once and the
        /// timer is set. Signals at 30 and 60 ms only mark a run as pending. At 100 ms the action
        /// runs once more and the timer is rearmed, and if no signal came by 200 ms the moderator
        /// goes idle.
        /// </summary>
        public void Signal()
        {
            lock (iLock)
            {
                if (iRunning)
                {
                    iPending = true;
                    return;
                }
                iRunning = true;
                iTimer.FireIn(iPeriod);
            }
            // The immediate run happens on the signalling thread. Runs at the end of a period
            // happen on a pool thread.
            iAction();
        }

        private void Elapsed()
        {
            lock (iLock)
            {
                if (!iPending)
                {
                    iRunning = false;
                    return;
                }
                iPending = false;
                iTimer.FireIn(iPeriod);
            }
            iAction();
        }

        public void Dispose()
        {
            iTimer.Dispose();
        }
    }

    /// <summary>
    /// Runs the action once the signals have stopped for the given time.
    /// </summary>
    public class ModeratorWaitUntilQuiet : IModerator
    {
        private readonly TimeSpan iQuiet;
        private readonly SafeTimer iTimer;

        public ModeratorWaitUntilQuiet(uint aMilliseconds, Action aAction)
        {
            iQuiet = TimeSpan.FromMilliseconds(aMilliseconds);
            iTimer = new SafeTimer(aAction);
        }

        public void Signal()
        {
            // Each signal pushes the due time back. With a quiet time of 300 ms, signals at 0, 200
            // and 400 ms run the action at about 700 ms.
            iTimer.FireIn(iQuiet);
        }

        public void Dispose()
        {
            iTimer.Dispose();
        }
    }

    /// <summary>
    /// A cancellation source that Reset cancels and replaces with a fresh one.
    /// </summary>
    public class ResetableCancellationTokenSource : IDisposable
    {
        private readonly object iLock = new object();
        private CancellationTokenSource iSource = new CancellationTokenSource();

        public CancellationToken Token
        {
            get
            {
                lock (iLock)
                {
                    return iSource.Token;
                }
            }
        }

        public bool IsCancellationRequested
        {
            get
            {
                lock (iLock)
                {
                    return iSource.IsCancellationRequested;
                }
            }
        }

        public void Cancel()
        {
            lock (iLock)
            {
                iSource.Cancel();
            }
        }

        public void Reset()
        {
            CancellationTokenSource old;
            lock (iLock)
            {
                // The sources are swapped under the lock, but the old one is cancelled outside it,
                // so callbacks registered on the old token do not run while iLock is held.
                old = iSource;
                iSource = new CancellationTokenSource();
            }
            // Tokens handed out before Reset are cancelled, and later calls to Token give the new
            // source's token.
            old.Cancel();
            old.Dispose();
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iSource.Cancel();
                iSource.Dispose();
            }
        }
    }

    /// <summary>
    /// A cancellation token per item: removing the item (or disposing the tracker) cancels it.
    /// </summary>
    public class CancellationTokenTracker<T> : IDisposable
    {
        private readonly ConcurrentDictionary<T, CancellationTokenSource> iSources = new ConcurrentDictionary<T, CancellationTokenSource>();

        public CancellationToken Register(T aItem)
        {
            var source = new CancellationTokenSource();
            // Registering an item that is already present overwrites its entry, so TryRemove
            // cancels only the newest token.
            iSources[aItem] = source;
            return source.Token;
        }

        /// <summary>
        /// Returns whether the item was registered; unless silent, a missing item is reported.
        /// </summary>
        public bool TryRemove(T aItem, bool silent)
        {
            CancellationTokenSource source;
            if (!iSources.TryRemove(aItem, out source))
            {
                // silent is passed to Do.Assert as its condition, together with the message.
                Do.Assert(silent, "CancellationTokenTracker: item not registered");
                return false;
            }
            source.Cancel();
            source.Dispose();
            return true;
        }

        public void Dispose()
        {
            // The Keys property of ConcurrentDictionary returns a copy, so removing entries during
            // the loop is allowed. silent is set because another thread may remove an item first.
            foreach (var item in iSources.Keys)
            {
                TryRemove(item, true);
            }
        }
    }

    public interface ITaskQueue : IDisposable
    {
        void Enqueue(Action aAction);
    }

    /// <summary>
    /// Runs the queued actions one after another on a pool thread, logging what they throw. Dispose
    /// drops what has not started.
    /// </summary>
    public class TaskQueue : ITaskQueue
    {
        private readonly object iLock = new object();
        private readonly ohLog.ILog iLog;
        /// <summary>
        /// The end of the chain. Each action continues from the previous task, so actions run one
        /// at a time in the order they were enqueued.
        /// </summary>
        private Task iTail = Task.CompletedTask;
        private bool iDisposed;

        public TaskQueue(ohLog.ILog aLog)
        {
            iLog = aLog;
        }

        public void Enqueue(Action aAction)
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }
                iTail = iTail.ContinueWith(_ =>
                {
                    // Checked as each action starts, so actions queued before Dispose but not yet
                    // started are skipped.
                    if (iDisposed)
                    {
                        return;
                    }
                    try
                    {
                        aAction();
                    }
                    catch (Exception e)
                    {
                        // The exception is caught and logged here, so a failing action does not
                        // surface as an unobserved task fault.
                        iLog.Write("TaskQueue: action failed: " + e);
                    }
                }, TaskScheduler.Default);
            }
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iDisposed = true;
            }
        }
    }

    public interface IPoller : IDisposable
    {
        void Start();
        void Check();
    }

    /// <summary>
    /// Polls once at Start and then each interval after the previous poll has finished; Check polls
    /// at once. A poll's failure waits for the next interval.
    /// </summary>
    public class Poller : IPoller
    {
        private readonly object iLock = new object();
        private readonly TimeSpan iInterval;
        private readonly Func<CancellationToken, Task> iPoll;
        private readonly SafeTimer iTimer;
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();
        private bool iPolling;
        private bool iDisposed;

        public Poller(TimeSpan aInterval, Func<Action, SafeTimer> aTimerFactory, Func<CancellationToken, Task> aPoll)
        {
            iInterval = aInterval;
            iPoll = aPoll;
            // The factory is given Poll as the action, so each firing of the timer starts a poll.
            iTimer = aTimerFactory(Poll);
        }

        public void Start()
        {
            Poll();
        }

        public void Check()
        {
            Poll();
        }

        /// <summary>
        /// iPolling stops polls from overlapping, so a Check during a poll is ignored. Cancelling
        /// the timer keeps a scheduled poll from following right after a manual one. Because the
        /// method is async void, every exception from the poll is caught below.
        /// </summary>
        private async void Poll()
        {
            lock (iLock)
            {
                if (iPolling || iDisposed)
                {
                    return;
                }
                iPolling = true;
                iTimer.Cancel();
            }
            try
            {
                await iPoll(iCancellation.Token);
            }
            catch (Exception)
            {
            }
            lock (iLock)
            {
                iPolling = false;
                if (!iDisposed)
                {
                    // The interval counts from the end of a poll: with 30 s between polls and a
                    // poll taking 5 s, the next one starts 35 s after the first began.
                    iTimer.FireIn(iInterval);
                }
            }
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iDisposed = true;
            }
            // Cancels the token given to a running poll. That poll still completes its bookkeeping
            // but does not rearm.
            iCancellation.Cancel();
            iTimer.Dispose();
        }
    }

    public interface IWatchdog : IDisposable
    {
        event EventHandler Elapsed;
        void Start();
        void Stop();
        void NotifyAlive();
    }

    /// <summary>
    /// Raises Elapsed when started and not told it is alive for the timeout.
    /// </summary>
    public class Watchdog : IWatchdog
    {
        private readonly TimeSpan iTimeout;
        private readonly SafeTimer iTimer;
        private volatile bool iRunning;

        public Watchdog(TimeSpan aTimeout)
        {
            iTimeout = aTimeout;
            iTimer = new SafeTimer(() =>
            {
                // A firing after Stop is ignored. Clearing iRunning makes Elapsed fire once per
                // Start.
                if (iRunning)
                {
                    iRunning = false;
                    Elapsed?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public event EventHandler Elapsed;

        public void Start()
        {
            iRunning = true;
            iTimer.FireIn(iTimeout);
        }

        public void Stop()
        {
            iRunning = false;
            iTimer.Cancel();
        }

        public void NotifyAlive()
        {
            // Each call pushes the deadline back by the full timeout. Calls made while stopped are
            // ignored.
            if (iRunning)
            {
                iTimer.FireIn(iTimeout);
            }
        }

        public void Dispose()
        {
            Stop();
            iTimer.Dispose();
        }
    }
}
