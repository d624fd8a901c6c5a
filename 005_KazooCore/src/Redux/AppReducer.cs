/*
 * Produces each new AppState by passing the current DeviceUpdates slice and the action to a
 * DeviceUpdateReducer and wrapping the result. Create wires that reducer with the given log.
 */
using System.Collections.Immutable;
using Core.Common.Configuration.DeviceUpdates.Store;
using MvvmCross.Platform;
using ohLog;
using Redux;

namespace Kazoo.Core.Redux
{
    internal class AppReducer
    {
        private readonly DeviceUpdateReducer deviceUpdateReducer;

        public AppReducer(DeviceUpdateReducer deviceUpdateReducer)
        {
            this.deviceUpdateReducer = deviceUpdateReducer;
        }

        public AppState RootReducer(
            AppState state,
            IAction action)
        {
            // Each action yields a new AppState object, because the single slice is always rebuilt
            // through the reducer.
            return new AppState(
                deviceUpdateReducer.Reduce(state.DeviceUpdates, action)
            );
        }

        public static AppReducer Create(ILog log)
        {
            return new AppReducer(
                new DeviceUpdateReducer(log)
            );
        }

    }
}
