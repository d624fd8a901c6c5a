/*
 * One music source: fixed type and system name, plus configurable name and visibility.
 */
namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
	public interface ISourceConfigurationValue
	{
		string SourceType { get; }

		string SourceSystemName { get; }

		IStringConfigurationValue Name { get; }

		IEnumConfigurationValue Visibility { get; }
	}
}
