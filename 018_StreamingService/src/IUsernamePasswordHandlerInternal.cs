using System;

namespace StreamingService
{
    /// <summary>
    /// The username/password login handler as its service drives it: enabled state and endpoint
    /// creation too.
    /// </summary>
    internal interface IUsernamePasswordHandlerInternal : IUsernamePasswordStreamingServiceHandler, IServiceEnabledWatcher, IStreamingServiceEndpointFactory, IDisposable
    {
    }
}
