// Stand-in for a device on the network (a player or a media server, which are hosts): hands out
// proxies of the services it offers and runs their actions on the network's thread, in order.
using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    public abstract class StandInDevice : IInjectorDevice
    {
        protected readonly IWatchableThread iThread;
        private int iPending;

        protected StandInDevice(IWatchableThread aThread, string aUdn)
        {
            iThread = aThread;
            Udn = aUdn;
        }

        public string Udn { get; }

        public abstract bool HasService(Type aServiceType);

        protected abstract object CreateProxy(Type aServiceType);

        /// <summary>
        /// Settled once no action or proxy creation is waiting to run.
        /// </summary>
        public bool Wait()
        {
            return Volatile.Read(ref iPending) == 0;
        }

        public void Create<T>(Action<T> aCallback, CancellationToken aCancellationToken)
        {
            Run(() =>
            {
                if (!aCancellationToken.IsCancellationRequested && HasService(typeof(T)))
                {
                    aCallback((T)CreateProxy(typeof(T)));
                }
            });
        }

        /// <summary>
        /// Runs aAction on the network's thread; the task ends with its result or its exception.
        /// </summary>
        internal Task<T> Invoke<T>(Func<T> aAction)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Run(() =>
            {
                try
                {
                    var result = aAction();
                    Changed();
                    tcs.SetResult(result);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        internal Task Invoke(Action aAction)
        {
            return Invoke(() =>
            {
                aAction();
                return true;
            });
        }

        /// <summary>
        /// Called on the network's thread after each action.
        /// </summary>
        protected virtual void Changed()
        {
        }

        private void Run(Action aAction)
        {
            Interlocked.Increment(ref iPending);
            iThread.Schedule(() =>
            {
                try
                {
                    aAction();
                }
                finally
                {
                    Interlocked.Decrement(ref iPending);
                }
            });
        }
    }
}
