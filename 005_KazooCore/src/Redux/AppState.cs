/*
 * Holds the application state tree, whose only slice is device updates. The parameterless
 * constructor starts with an empty slice, and Json.NET rebuilds state through the constructor
 * marked JsonConstructor.
 */
using Core.Common.Configuration.DeviceUpdates.Store;
using Newtonsoft.Json;

namespace Kazoo.Core.Redux
{
    public class AppState : IAppState
    {
        public AppState()
        {
            DeviceUpdates = new DeviceUpdateState();
        }

        [JsonConstructor]
        public AppState(
            DeviceUpdateState deviceUpdates)
        {
            DeviceUpdates = deviceUpdates;
        }

        public virtual uint Version => 1;
        public DeviceUpdateState DeviceUpdates { get; private set; }
    }
}
