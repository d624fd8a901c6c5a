/*
 * Stands in for the registration endpoint. JSON replies scripted through Execute are queued and
 * handed out one per Post call in FIFO order. RemindMeLater returns a scripted flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using System.Threading.Tasks;

namespace Kazoo.Core.Mocking
{
    class MockRegistrationEndpoint : peldevioRegistration.IRegistrationEndpoint, IMockable
    {
        private readonly IWatchableThread iThread;
        private readonly Queue<JsonValue> iQueue;
        private bool iRemindMeLater;

        public MockRegistrationEndpoint(IWatchableThread aThread)
        {
            iThread = aThread;
            iQueue = new Queue<JsonValue>();
        }

        public void Execute(IEnumerable<string> aValue)
        {
            iThread.Execute(() =>
            {
                // Keys other than post and remindmelater are ignored without error.
                string key = aValue.First().ToLowerInvariant();
                if(key == "post")
                {
                    // Every token after post is rejoined with single spaces before parsing, so one
                    // reply may span several tokens.
                    JsonValue value = JsonParser.Parse(string.Join(" ", aValue.Skip(1)));

                    // Locked because Post polls the queue from a task-pool thread rather than the
                    // watchable thread.
                    lock (iQueue)
                    {
                        iQueue.Enqueue(value);
                    }
                }
                else if(key == "remindmelater")
                {
                    iRemindMeLater = bool.Parse(aValue.Skip(1).Take(1).Single());
                }
            });
        }

        public Task<JsonValue> Post(JsonValue aValue)
        {
            // Ignores the posted value and keeps polling until a reply is queued, so the task
            // completes only after a matching post command.
            return Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    lock (iQueue)
                    {
                        if (iQueue.Any())
                        {
                            return iQueue.Dequeue();
                        }
                    }
                }
            });
        }

        public bool RemindMeLater(IEnumerable<ITopologyRegistration> aRegistrations, string aInstallId)
        {
            return iRemindMeLater;
        }
    }
}
