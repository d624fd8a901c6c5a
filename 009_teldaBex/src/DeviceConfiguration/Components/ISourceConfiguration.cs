/*
 * Watchable unordered set of device sources, with name and visibility setters keyed by source
 * system name, each returning a bool task.
 */
using System.Threading.Tasks;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.Components
{
	public interface ISourceConfiguration
	{
		IWatchableUnordered<ISourceConfigurationValue> Sources { get; }

		Task<bool> SetSourceName(string sourceSystemName, string newSourceName);

		Task<bool> SetSourceVisibility(string sourceSystemName, bool isSourceVisible);
	}
}
