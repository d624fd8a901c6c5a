using System;

namespace StreamingService
{
    /// <summary>
    /// A streaming service as its creator holds it: the service, and disposing it.
    /// </summary>
    public interface IOwnedStreamingService : IStreamingService, IDisposable
    {
    }
}
