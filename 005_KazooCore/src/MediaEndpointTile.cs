/*
 * Adds a MediaEndpointType, set once by the constructor, to the browsable tile and leaves the
 * proxy endpoint for subclasses to supply.
 */
using Kazoo.Core.Models;
using ohLog;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public abstract class MediaEndpointTile : BrowsableTile, IMediaEndpointTile
    {
        public abstract IProxyMediaEndpoint Endpoint { get; }

        public MediaEndpointTile(IWatchableThread aThread, string aId, string aSettingsId, string aTitle, string aSubTitle, MediaEndpointType aMediaEndpointType, ETileType aTileType, ILog aLog)
        :base(aThread, aId, aSettingsId, aTitle, aSubTitle, aTileType, aLog)
        {
            MediaEndpointType = aMediaEndpointType;
        }

        /// <summary>
        /// The private setter means only the constructor assigns this value.
        /// </summary>
        public MediaEndpointType MediaEndpointType { get; private set; }
    }
}
