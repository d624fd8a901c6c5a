/*
 * Combinable option bits for the endpoint; None clears every flag.
 */
using System;

namespace Ralvivel.MediaEndpoint
{
    [Flags]
    public enum ERalvivelEndpointOptions
    {
        None                = 0,
        DisableContainerPins = 0x0001,
        eWaitForTracksInTransportState = 0x0002,
    }
}
