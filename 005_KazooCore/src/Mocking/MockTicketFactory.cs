/*
 * Stands in for the ticket factory by pairing scripted outcomes with ticket requests. Execute
 * turns a success or error command into a TicketSubmission, and Create supplies a callback.
 * Whichever arrives first waits in its queue until the other side comes. Both do their work on the
 * watchable thread, so the two queues are only touched there. CallbackCount counts outcomes
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using peldevioTicketing;
using peldevioTicketing.Interfaces;
using CyreTro.Os;
using CyreTro.Os.App;

namespace Kazoo.Core.Mocking
{
    class MockTicketFactory : ITicketFactory, IDisposable, IMockable
    {
        private readonly Queue<ITicketSubmission> iCallbacks;
        private readonly Queue<Action<ITicketSubmission>> iPending;
        private readonly IWatchableThread iThread;
        private uint iCallbackCount;

        public MockTicketFactory(IWatchableThread aThread)
        {
            iThread = aThread;
            iCallbacks = new Queue<ITicketSubmission>();
            iPending = new Queue<Action<ITicketSubmission>>();
        }

        public void Execute(IEnumerable<string> aValue)
        {
            iThread.Execute(() =>
            {
                string accepted = aValue.First().ToLowerInvariant();

                if (accepted == "success")
                {
                    // Optional href and log text default to "1" and empty; for example, "success
                    // abc" gives href abc with empty text.
                    string href = GetValue(aValue, 1, "1");
                    string logText = GetValue(aValue, 2, string.Empty);
                    var result = new TicketSubmission(href, logText);

                    // A waiting Create callback is served first, oldest first; otherwise the
                    // result waits for the next Create.
                    if (iPending.Count() > 0)
                    {
                        iCallbackCount++;
                        iPending.Dequeue()(result);
                    }
                    else
                    {
                        iCallbacks.Enqueue(result);
                    }
                }
                else if (accepted == "error")
                {
                    // The exception message is the second token, or empty when absent.
                    var result = new TicketSubmission(new Exception(GetValue(aValue, 1, string.Empty)));
                    
                    if (iPending.Count() > 0)
                    {
                        iCallbackCount++;
                        iPending.Dequeue()(result);
                    }
                    else
                    {
                        iCallbacks.Enqueue(result);
                    }
                }
                else
                {
                    throw new NotSupportedException();
                }
            });
        }

        private string GetValue(IEnumerable<string> aValue, int aPosition, string aDefault)
        {
            if (aValue.Count() > aPosition)
            {
                return aValue.Skip(aPosition).Take(1).Single();
            }
            return aDefault;
        }

        public bool IsDebug
        {
            get { return true; }
        }

        /// <summary>
        /// The request contents are not read; only call order decides which outcome a caller gets.
        /// </summary>
        public void Create(TicketRequest aTicketRequest, Action<ITicketSubmission> aCallback)
        {
            iThread.Schedule(() =>
            {
                if (iCallbacks.Count > 0)
                {
                    iCallbackCount++;
                    aCallback(iCallbacks.Dequeue());
                }
                else
                {
                    iPending.Enqueue(aCallback);
                }
            });
        }

        public void Dispose()
        {
        }

        public uint CallbackCount
        {
            get { return iCallbackCount; }
        }
    }
}
