/*
 * Outcomes of checking whether the current room's device can run the service.
 */
namespace StreamingService
{
    public enum EDeviceSupportState
    {
        NoRoom,
        NoSource,
        NoFirmwareSupport,
        NotAssociated,
        Available
    }
}
