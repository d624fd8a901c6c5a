/*
 * Exposes the room name as one string configuration value bound to the "ProductRoom" key, and
 * passes proxy changes, writes and disposal on to that value.
 */
using System.Threading.Tasks;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using ohLog;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.Components
{
    internal class RoomInformationConfiguration : IRoomInformationConfiguration
    {
        internal const string kRoomNameKey = "ProductRoom";
        internal const string kProductNameKey = "ProductName";

        private readonly ILog log;
        private readonly IWatchableThread thread;

        private readonly StringConfigurationValue roomNameConfigurationValue;

        public RoomInformationConfiguration(IWatchableThread thread, ILog log)
        {
            this.log = log;
            this.thread = thread;
            // The room name value is built from the room key and shares this object's thread and
            // log, so its updates run on the same watchable thread as the caller's other
            // configuration values.
            roomNameConfigurationValue = new StringConfigurationValue(kRoomNameKey, this.thread, this.log);
        }

        public IStringConfigurationValue RoomName => roomNameConfigurationValue;

        public void UpdateProxy(IProxyConfigApp newProxy)
        {
            roomNameConfigurationValue.UpdateProxy(newProxy);
        }

        /// <summary>
        /// The returned task comes straight from the value's CommitChange; this class adds no
        /// checks of its own.
        /// </summary>
        public Task<bool> SetRoomName(string newRoomName)
        {
            return roomNameConfigurationValue.CommitChange(newRoomName);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                roomNameConfigurationValue.Dispose();
            }
        }
    }
}
