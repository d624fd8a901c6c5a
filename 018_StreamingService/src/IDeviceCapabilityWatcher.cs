/*
 * Disposable watcher exposing the device support state as an observable, plus the current device.
 */
using System;
using CyreTro.Os.App;
using StreamingService.OAuth;

namespace StreamingService
{
    internal interface IDeviceCapabilityWatcher : IDisposable
    {
        IObservable<EDeviceSupportState> State { get; }
        ITopologyGroup CurrentDevice { get; }
    }
}
