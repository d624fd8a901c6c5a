/*
 * Gives each group of watchables one dedicated thread with a FIFO queue. Schedule enqueues an
 * action without waiting. Execute runs an action there and blocks until it has run, rethrowing its
 * exception on the caller. Dispose lets the queue drain and then ends the loop. DisposeHandler
 * gates actions on a flag, Do logs failed checks without throwing, and SourceLocation records
 * caller information.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CyreTro.Os.App
{
    /// <summary>
    /// The thread that owns a set of watchables: every change and every watcher call happens on it.
    /// </summary>
    public interface IWatchableThread
    {
        void Assert();
        void Schedule(Action aAction);
        void Execute(Action aAction);
    }

    public class AssertionError : Exception
    {
        public AssertionError(string aMessage) : base(aMessage)
        {
        }
    }

    /// <summary>
    /// One dedicated thread that runs scheduled actions in order. Execute runs an action there and
    /// waits for it (inline when already on the thread); an exception thrown by a scheduled action
    /// goes to the handler given at construction.
    /// </summary>
    public class WatchableThread : IWatchableThread, IDisposable
    {
        /// <summary>
        /// iQueue also serves as the lock and monitor for both the queue and iDisposed.
        /// </summary>
        private readonly Action<Exception> iExceptionHandler;
        private readonly Queue<Action> iQueue = new Queue<Action>();
        private readonly Thread iThread;
        private bool iDisposed;

        public WatchableThread(Action<Exception> aExceptionHandler)
        {
            iExceptionHandler = aExceptionHandler;
            // As a background thread it does not keep the process alive.
            iThread = new Thread(Run) { IsBackground = true, Name = "WatchableThread" };
            iThread.Start();
        }

        public bool IsCurrent { get { return Thread.CurrentThread == iThread; } }

        public void Assert()
        {
            if (!IsCurrent)
            {
                throw new AssertionError("Not on the watchable thread");
            }
        }

        public void Schedule(Action aAction)
        {
            lock (iQueue)
            {
                // After Dispose, new actions are dropped silently.
                if (iDisposed)
                {
                    return;
                }
                iQueue.Enqueue(aAction);
                // Pulse wakes Run if it is waiting on an empty queue.
                Monitor.Pulse(iQueue);
            }
        }

        public void Execute(Action aAction)
        {
            if (IsCurrent)
            {
                // Running inline avoids the thread waiting on itself, which would never finish.
                aAction();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Schedule(() =>
                {
                    try
                    {
                        aAction();
                    }
                    catch (Exception e)
                    {
                        // The exception is kept for the caller rather than going to the handler.
                        // ExceptionDispatchInfo rethrows it with its original stack.
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private void Run()
        {
            while (true)
            {
                Action action;
                lock (iQueue)
                {
                    // The loop rechecks after each wake and leaves only when there is work or
                    // disposal has begun.
                    while (iQueue.Count == 0 && !iDisposed)
                    {
                        Monitor.Wait(iQueue);
                    }
                    // The thread ends only when disposed with an empty queue, so actions scheduled
                    // before Dispose still run.
                    if (iQueue.Count == 0)
                    {
                        return;
                    }
                    action = iQueue.Dequeue();
                }
                try
                {
                    // The action runs outside the lock, so it may call Schedule without blocking.
                    action();
                }
                catch (Exception e)
                {
                    // A throwing action does not end the loop. Without a handler, its exception is
                    // dropped.
                    iExceptionHandler?.Invoke(e);
                }
            }
        }

        /// <summary>
        /// Runs what is already scheduled, then ends the thread.
        /// </summary>
        public void Dispose()
        {
            lock (iQueue)
            {
                iDisposed = true;
                Monitor.Pulse(iQueue);
            }
            // Joining from the thread itself would hang, so that case returns and the loop ends on
            // its own.
            if (!IsCurrent)
            {
                iThread.Join();
            }
        }
    }

    public static class WatchableThreadExtensions
    {
        public static void ScheduleWhenNotDisposed(this IWatchableThread aThread, DisposeHandler aDisposeHandler, Action aAction)
        {
            // The flag is checked when the action runs on the thread, not when it is scheduled.
            aThread.Schedule(() => aDisposeHandler.WhenNotDisposed(aAction));
        }
    }

    /// <summary>
    /// Runs actions only until disposed.
    /// </summary>
    public class DisposeHandler : IDisposable
    {
        private volatile bool iDisposed;

        /// <summary>
        /// The return value says whether the action ran.
        /// </summary>
        public bool WhenNotDisposed(Action aAction)
        {
            if (iDisposed)
            {
                return false;
            }
            aAction();
            return true;
        }

        /// <summary>
        /// Throws ObjectDisposedException once disposed.
        /// </summary>
        public IDisposable Lock()
        {
            if (iDisposed)
            {
                throw new ObjectDisposedException(nameof(DisposeHandler));
            }
            // Disposed state is checked only at the moment of the call. The returned object's
            // Dispose does nothing.
            return new Unlocker();
        }

        public void Dispose()
        {
            iDisposed = true;
        }

        private class Unlocker : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// A failed assertion is written to standard error with its stack and the caller carries on.
    /// </summary>
    public static class Do
    {
        public static void Assert(bool aValue)
        {
            Assert(aValue, "Assertion failed");
        }

        public static void Assert(bool aValue, string aMessage)
        {
            if (!aValue)
            {
                // Environment.StackTrace includes this method's own frames.
                Console.Error.WriteLine("Assertion failed: {0}{1}{2}", aMessage, Environment.NewLine, Environment.StackTrace);
            }
        }
    }

    /// <summary>
    /// Where in the source a watcher was created, for diagnostics.
    /// </summary>
    public class SourceLocation
    {
        private SourceLocation(string aMember, string aFile, int aLine)
        {
            Member = aMember;
            File = aFile;
            Line = aLine;
        }

        public string Member { get; }
        public string File { get; }
        public int Line { get; }

        /// <summary>
        /// The compiler fills in the caller attributes, so callers pass nothing.
        /// </summary>
        public static SourceLocation New([CallerMemberName] string aMember = "", [CallerFilePath] string aFile = "", [CallerLineNumber] int aLine = 0)
        {
            return new SourceLocation(aMember, aFile, aLine);
        }

        public override string ToString()
        {
            // The result reads like "Start (Room.cs:40)".
            return string.Format("{0} ({1}:{2})", Member, File, Line);
        }
    }
}
