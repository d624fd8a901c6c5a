/*
 * Builds the Redux middleware list for AppState, which holds one device-update middleware. Its
 * manager is resolved from the MvvmCross container on demand through a factory, while the log is
 * resolved once, when Create runs.
 */
using System.Collections.Generic;
using Core.Common.Configuration.DeviceUpdates;
using Core.Common.Configuration.DeviceUpdates.Store;
using MvvmCross.Platform;
using ohLog;
using Redux;

namespace Kazoo.Core.Redux
{
    internal static class AppMiddleware
    {
        internal static List<Middleware<AppState>> Create()
        {
            return new List<Middleware<AppState>>
            {
                new Middleware<AppState>(
                    new DeviceUpdateMiddleware<AppState>(
                        ()=> Mvx.Resolve<IDeviceUpdateManager>(),
                        Mvx.Resolve<ILog>()
                    ).Dispatch
                ),

            };
        }
    }
}
