/*
 * Watchable unordered set of streaming services, with a per-service enable setter keyed by service
 * ID and a replaceable config proxy.
 */
using System.Threading.Tasks;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.Components
{
	internal interface IStreamingServiceConfiguration
	{
		IWatchableUnordered<IStreamingServiceConfigurationValue> StreamingServices { get; }

		void UpdateProxy(IProxyConfigApp newProxy);

		Task<bool> SetServiceEnabled(string serviceId, bool isEnabled);
	}
}
