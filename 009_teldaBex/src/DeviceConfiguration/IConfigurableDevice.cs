/*
 * Device that can be configured. Watchables report whether configuration is supported and, if not,
 * why. Room name, sources and streaming services are exposed as watchable values and changed
 * through bool-returning setters.
 */
using System.Threading.Tasks;
using teldaBex.Common;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration
{
	public interface IConfigurableDevice : IProduct
	{
		IWatchable<bool> SupportsConfiguration { get; }

		IWatchable<EUnsupportedConfigurationReason> UnsupportedReason { get; }

		// Device name / room name
		IStringConfigurationValue RoomName { get; }

		// Music sources
		IWatchableUnordered<ISourceConfigurationValue> Sources { get; }

		IWatchableUnordered<IStreamingServiceConfigurationValue> StreamingServices { get; }

		Task<bool> SetRoomName(string newRoomName);

		Task<bool> SetSourceName(string sourceSystemName, string newSourceName);

		Task<bool> SetSourceVisibility(string sourceSystemName, bool sourceIsVisible);

		Task<bool> SetStreamingServiceEnabled(string serviceId, bool isServiceEnabled);
	}

	/// <summary>
	/// Why configuration is unsupported; None, value 0, is the default.
	/// </summary>
	public enum EUnsupportedConfigurationReason
	{
		None = 0,
		Unavailable,
		IsInFallback,
		NoConfigAppService,
		Unknown,
	}
}
