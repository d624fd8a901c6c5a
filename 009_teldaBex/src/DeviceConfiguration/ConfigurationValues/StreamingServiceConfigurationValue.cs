/*
 * Pairs a streaming service id with the enum value holding its enabled flag, and takes ownership
 * of that value, disposing it along with itself.
 */
using System.Threading.Tasks;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
    internal class StreamingServiceConfigurationValue : IStreamingServiceConfigurationValue
    {
        private readonly EnumConfigurationValue visibiltyValue;

        public StreamingServiceConfigurationValue(string serviceId, EnumConfigurationValue visibility)
        {
            ServiceId = serviceId;
            visibiltyValue = visibility;
        }

        public string ServiceId { get; }

        public IEnumConfigurationValue Visibility => visibiltyValue;

        public void UpdateProxy(CyreTro.Os.App.IProxyConfigApp proxyConfigApp)
        {
            visibiltyValue.UpdateProxy(proxyConfigApp);
        }

        public Task<bool> SetEnabled(bool isEnabled)
        {
            // true is written as 1 and false as 0, matching the "Enabled" and "Disabled" labels
            // EnumConfigurationValue gives a {0, 1} setting.
            var intVal = isEnabled ? 1 : 0;
            return visibiltyValue.CommitChange(intVal);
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
                visibiltyValue.Dispose();
            }
        }
    }
}
