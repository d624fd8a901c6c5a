/*
 * String setting with watchable length bounds, given as minimum and maximum lengths.
 */
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
	public interface IStringConfigurationValue : IConfigurationValue<string>
	{
		IWatchable<IStringBounds> LengthBounds { get; }
	}

	public interface IStringBounds
	{
		int MinLength { get; }

		int MaxLength { get; }
	}
}
