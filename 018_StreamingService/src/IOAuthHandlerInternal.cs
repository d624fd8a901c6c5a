using System;

namespace StreamingService
{
    /// <summary>
    /// The OAuth login handler as its service drives it: enabled state and endpoint creation too.
    /// </summary>
    internal interface IOAuthHandlerInternal : IOAuthStreamingServiceHandler, IServiceEnabledWatcher, IStreamingServiceEndpointFactory, IDisposable
    {
    }
}
