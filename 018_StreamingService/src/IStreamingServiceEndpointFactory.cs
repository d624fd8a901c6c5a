/*
 * Asynchronously creates a proxy media endpoint, taking a cancellation token for the pending
 * creation.
 */
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace StreamingService
{
    internal interface IStreamingServiceEndpointFactory
    {
        Task<IProxyMediaEndpoint> CreateEndpoint(CancellationToken cancellationToken);
    }
}
