/*
 * Room-name setting of a device: a watchable string value, a setter returning a bool result, and a
 * replaceable config proxy.
 */
using System.Threading.Tasks;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.Components
{
	internal interface IRoomInformationConfiguration
	{
		IStringConfigurationValue RoomName { get; }

		void UpdateProxy(IProxyConfigApp newProxy);

		Task<bool> SetRoomName(string newRoomName);
	}
}
