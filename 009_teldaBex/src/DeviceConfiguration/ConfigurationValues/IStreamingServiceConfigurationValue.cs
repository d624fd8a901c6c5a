/*
 * A streaming service identified by ID, with an enum visibility setting.
 */
namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
	public interface IStreamingServiceConfigurationValue
	{
		string ServiceId { get; }

		IEnumConfigurationValue Visibility { get; }
	}
}
