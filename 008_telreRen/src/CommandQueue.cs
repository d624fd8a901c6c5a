/*
 * Runs batches of commands one batch at a time, in the order they were sent. Send turns each
 * command into an Action through the handler given to the constructor, wraps the batch in a
 * QueueItem whose tasks run those actions one after another, and enqueues it. ServiceQueue starts
 * the head batch only when none is current, and that batch's completion callback clears iCurrent
 * and services the queue again. iLock guards the queue, iCurrent and iDisposed, and Dispose
 * cancels the token that every batch is linked to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.Os.App;

namespace telreRen
{
    /// <summary>
    /// Queue for playlist commands
    /// </summary>
    public sealed class CommandQueue : ICommandQueue
    {
        private readonly Queue<QueueItem> iCommandQueue;
        private bool iDisposed;
        /// <summary>
        /// The batch whose tasks are running, or null when idle; only while it is null does
        /// ServiceQueue start another batch.
        /// </summary>
        private QueueItem iCurrent;
        private readonly object iLock;
        private readonly CancellationTokenSource iCancellationTokenSource;
        /// <summary>
        /// Maps a command to the Action that carries it out; it is called under iLock, once per
        /// command, when Send is called rather than when the batch runs.
        /// </summary>
        private readonly Func<ICommand, Action> iHandler;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aHandler"></param>
        public CommandQueue(Func<ICommand, Action> aHandler)
        {
            this.iHandler = aHandler;
            this.iCommandQueue = new Queue<QueueItem>();
            this.iLock = new object();
            this.iDisposed = false;
            this.iCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Send a command for execution
        /// </summary>
        /// <param name="aCommands"></param>
        /// <returns></returns>
        public IEnumerable<Task> Send(IEnumerable<ICommand> aCommands)
        {
            // ServiceQueue takes this lock again; Monitor locks are re-entrant, so that nested
            // call does not block.
            lock (iLock)
            {
                Do.Assert(!iDisposed);

                IList<Action> actions = new List<Action>();
                foreach (ICommand command in aCommands)
                {
                    actions.Add(iHandler(command));
                }
                var item = new QueueItem(actions, iCancellationTokenSource.Token);
                // The caller gets one task per command, in command order; for a batch of two, the
                // second task runs only if the first ran to completion, otherwise it ends
                // Canceled.
                IEnumerable<Task> task = item.Tasks;
                iCommandQueue.Enqueue(item);

                ServiceQueue();

                return task;
            }
        }

        private void ServiceQueue()
        {
            lock (iLock)
            {
                if (!iDisposed)
                {
                    // A batch sent while another is running waits in the queue until the running
                    // batch's callback clears iCurrent, so two batches never run at once.
                    if (iCurrent == null && iCommandQueue.Count > 0)
                    {
                        iCurrent = iCommandQueue.Dequeue();
                        foreach (Task task in iCurrent.Tasks)
                        {
                            Do.Assert(
                                task.Status != TaskStatus.Running &&
                                task.Status != TaskStatus.WaitingToRun &&
                                task.Status != TaskStatus.RanToCompletion);
                        }

                        // The callback runs when the batch's last task ends, whatever its outcome,
                        // so a faulted or canceled batch still lets the next one start.
                        iCurrent.Start(
                            () =>
                            {
                                lock (iLock)
                                {
                                    iCurrent = null;
                                    ServiceQueue();
                                }
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            lock (iLock)
            {
                Do.Assert(!iDisposed);
                this.iDisposed = true;
                // ServiceQueue checks iDisposed, so batches still queued are not started after
                // this, and tasks already built see their linked token canceled.
                iCancellationTokenSource.Cancel();
            }
        }

        private sealed class QueueItem
        {
            private readonly CancellationTokenSource iCancellationTokenSource;
            private readonly List<Task> iTasks;
            private bool iDisposed;

            public QueueItem(IEnumerable<Action> aActions, CancellationToken aCancellationToken)
            {
                Do.Assert(aActions != null && aActions.Count() > 0);

                iCancellationTokenSource = new CancellationTokenSource();
                var src = CancellationTokenSource.CreateLinkedTokenSource(iCancellationTokenSource.Token, aCancellationToken);
                iTasks = new List<Task>();

                Task prev = null;
                foreach (Action action in aActions)
                {
                    // Only the first action becomes the root task; every later one, even the same
                    // action instance again, chains on the previous task.
                    if (prev == null)
                    {
                        prev = new Task(action, src.Token);
                        iTasks.Add(prev);
                    }
                    else
                    {
                        Do.Assert(prev != null);
                        // With OnlyOnRanToCompletion, a fault or cancellation anywhere in the
                        // chain leaves every later task Canceled instead of running its action.
                        prev = prev.ContinueWith((t) => action(), src.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                        iTasks.Add(prev);
                    }
                }
            }

            public void Start(Action aCallback)
            {
                Do.Assert(!iDisposed);
                Do.Assert(iTasks.Count() > 0);
                foreach (Task task in iTasks)
                {
                    Do.Assert(
                        task.Status != TaskStatus.Running &&
                        task.Status != TaskStatus.WaitingToRun &&
                        task.Status != TaskStatus.RanToCompletion);
                }
                // This continuation has no options, so it runs whether the last task completes,
                // faults or is canceled, and by then every earlier task has ended as well.
                iTasks.Last().ContinueWith((continuation) =>
                {
                    foreach (Task task in iTasks)
                    {
                        Do.Assert(
                            task.Status == TaskStatus.RanToCompletion ||
                            task.Status == TaskStatus.Faulted ||
                            task.Status == TaskStatus.Canceled);
                    }

                    aCallback();
                });

                // Only the root task is started here; each continuation is scheduled as its
                // predecessor finishes.
                iTasks.First().Start();
            }

            public IEnumerable<Task> Tasks
            {
                get { return iTasks; }
            }

            public void Dispose()
            {
                Do.Assert(!iDisposed);
                this.iDisposed = true;
                iCancellationTokenSource.Cancel();
            }
        }
    }
}
