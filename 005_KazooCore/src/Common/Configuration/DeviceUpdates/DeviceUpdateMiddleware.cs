/*
 * Redux middleware that inspects each action on its way to the next dispatcher. For
 * UpdatableDevicePerformUpdate it forwards the MAC list to the manager, and in every case it still
 * passes the action on to next.
 */
using System;
using Core.Common.Configuration.DeviceUpdates.Store;
using ohLog;
using Redux;

namespace Core.Common.Configuration.DeviceUpdates
{
    /// <summary>
    /// Hands each UpdatableDevicePerformUpdate to the device-update manager, which is resolved
    /// when the first such action comes, then passes every action on.
    /// </summary>
    public class DeviceUpdateMiddleware<TState>
    {
        private readonly Func<IDeviceUpdateManager> managerFactory;
        private readonly ILog log;
        private IDeviceUpdateManager manager;

        public DeviceUpdateMiddleware(Func<IDeviceUpdateManager> managerFactory, ILog log)
        {
            this.managerFactory = managerFactory;
            this.log = log;
        }

        public Func<Dispatcher, Dispatcher> Dispatch(IStore<TState> store)
        {
            return next => action =>
            {
                var update = action as UpdatableDevicePerformUpdate;
                if (update != null)
                {
                    log.Write($"DeviceUpdateMiddleware: update {string.Join(", ", update.MacAddresses)}");
                    // The manager is created on first use and reused after that; for example, two
                    // update actions call the factory once. Building the middleware therefore does
                    // not need the manager.
                    manager = manager ?? managerFactory();
                    manager.UpdateDevices(update.MacAddresses);
                }
                return next(action);
            };
        }
    }
}
