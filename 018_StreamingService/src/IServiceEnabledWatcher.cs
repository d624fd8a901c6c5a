/*
 * Exposes whether a service is enabled, and an asynchronous way to enable it.
 */
using System;
using System.Threading.Tasks;

namespace StreamingService
{
    internal interface IServiceEnabledWatcher
    {
        IObservable<bool> EnabledState { get; }
        Task Enable();
    }
}
