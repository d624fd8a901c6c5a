using System;
using System.Reactive.Linq;

namespace Core.Common.Configuration.DeviceUpdates
{
    /// <summary>
    /// Runs an action every interval while the switch reads true; with fireOnStart it also runs
    /// as soon as the switch turns on.
    /// </summary>
    public class RepeatTimer : IDisposable
    {
        private readonly IDisposable subscription;

        public RepeatTimer(IObservable<bool> enabled, TimeSpan interval, Action action, bool fireOnStart)
        {
            subscription = enabled.DistinctUntilChanged()
                                  .Select(on => on ? Observable.Timer(fireOnStart ? TimeSpan.Zero : interval, interval) : Observable.Never<long>())
                                  .Switch()
                                  .Subscribe(_ => action());
        }

        public void Dispose()
        {
            subscription.Dispose();
        }
    }
}
