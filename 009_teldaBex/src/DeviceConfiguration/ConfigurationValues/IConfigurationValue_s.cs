/*
 * A single device setting exposed as a watchable value with its key and reboot flag; the internal
 * variant adds commit, refresh and proxy replacement.
 */
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
	public interface IConfigurationValue<T>
	{
		string SettingKey { get; }

		IWatchable<T> CurrentValue { get; }

		IWatchable<bool> RequiresReboot { get; }
	}

	internal interface IConfigurationValueInternal<T> : IConfigurationValue<T>
	{
		Task<bool> CommitChange(T newValue);

		Task<bool> RefreshCurrentValue();

		void UpdateProxy(IProxyConfigApp newProxy);
	}
}
