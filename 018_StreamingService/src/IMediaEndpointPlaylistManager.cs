/*
 * Keeps playlist handlers and playlist checkers for each endpoint, looked up by endpoint id.
 * Endpoints and checkers are registered separately, and Register reports success as a bool.
 * GetHandlerFor and GetCheckerFor fetch the registered object for an id.
 */
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService
{
    public interface IMediaEndpointPlaylistManager
    {
        bool IsRegistered(string endpointId);

        bool IsRegistered(IProxyMediaEndpoint endpoint);

        bool IsCheckerRegistered(string endpointId);

        void RegisterChecker(IMediaEndpointPlaylistsChecker checker);

        void UnRegisterChecker(string endpointId);

        void UnRegisterChecker(IMediaEndpointPlaylistsChecker checker);

        bool Register(IProxyMediaEndpoint endpoint);

        void UnRegister(IProxyMediaEndpoint endpoint);

        IMediaEndpointPlaylists GetHandlerFor(string endpointId);

        IMediaEndpointPlaylistsChecker GetCheckerFor(string endpointId);
    }
}
