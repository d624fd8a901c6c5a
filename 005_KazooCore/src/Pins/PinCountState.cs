/*
 * Holds four pin counts, a max and a sparse value for the device and for the account. The
 * constructor sets all four, and the private setters keep outside code from changing them.
 */
namespace Kazoo.Core.Pins
{
    public class PinCountState
    {
        public PinCountState(uint deviceMax, uint deviceSparse, uint accountMax, uint accountSparse)
        {
            DeviceMax = deviceMax;
            DeviceSparse = deviceSparse;
            AccountMax = accountMax;
            AccountSparse = accountSparse;
        }

        public uint DeviceMax { get; private set; }
        public uint DeviceSparse { get; private set; }
        public uint AccountMax { get; private set; }
        public uint AccountSparse { get; private set; }
    }
}
