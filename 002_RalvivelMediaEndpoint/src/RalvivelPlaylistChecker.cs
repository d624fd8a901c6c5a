using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace Ralvivel.MediaEndpoint
{
    /// <summary>
    /// Registers a catalogue service as one that keeps playlists. What can go into them is told by
    /// each item itself (its add-to-playlist action), so the service id is all it holds.
    /// </summary>
    public class RalvivelPlaylistChecker : IMediaEndpointPlaylistsChecker
    {
        public RalvivelPlaylistChecker(string serviceId, ITagManager tagManager)
        {
            this.ServiceId = serviceId;
        }

        public string ServiceId { get; }
    }
}
