/*
 * Integer setting constrained to a watchable map of allowed values to their string names.
 */
using System.Collections.Generic;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
	public interface IEnumConfigurationValue : IConfigurationValue<int>
	{
		IWatchable<IReadOnlyDictionary<int, string>> AllowedValues { get; }
	}
}
