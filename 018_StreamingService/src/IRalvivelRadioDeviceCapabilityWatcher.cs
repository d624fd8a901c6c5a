/*
 * Device capability watcher that also exposes an observable account id.
 */
using System;

namespace StreamingService
{
    internal interface IRalvivelRadioDeviceCapabilityWatcher : IDeviceCapabilityWatcher
    {
        IObservable<string> AccountId { get; }
    }
}
