/*
 * Length limits for a string setting; the defaults, 0 and int.MaxValue, place no limit.
 */
namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
    internal class StringBounds : IStringBounds
    {
        public int MinLength { get; set; } = 0;
        public int MaxLength { get; set; } = int.MaxValue;
    }
}
