/*
 * Gathers every core service a view model can reach: subnets, tiles, current room, house, media
 * and playlist managers, six streaming services, registration, newsfeed, search, settings,
 * tickets, updates, navigation, the cloud account and pins.
 */
using System;
using System.Collections.Generic;
using Kazoo.Core.Controllers;
using Kazoo.Core.Models;
using Kazoo.Core.Models.Newsfeed;
using Kazoo.Core.Pins;
using peldevioRegistration;
using telreRen;
using CyreTro.Os.App;
using CyreTro.Os.Support;

namespace Kazoo.Core
{
    /// <summary>
    /// The app's core services as the view models see them; Model is the implementation.
    /// </summary>
    public interface IModel : IDisposable
    {
        IWatchable<IEnumerable<ISubnet>> Subnets { get; }
        IStandardTiles Tiles { get; }
        IWatchable<IModelRoom> Room { get; }
        IStandardHouse House { get; }
        IStandardMedia StandardMedia { get; }
        /// <summary>
        /// Media is the one settable member, so the music-server model can be swapped after
        /// construction.
        /// </summary>
        IModelStandardMedia Media { get; set; }
        IMediaEndpointManager MediaEndpointManager { get; }
        StreamingService.IMediaEndpointFavouritesManager FavouritesManager { get; }
        IPlaylistManager PlaylistManager { get; }
        IRegistrationEndpoint RegistrationEndpoint { get; }
        StreamingService.IStreamingService Tidal { get; }
        StreamingService.IStreamingService Qobuz { get; }
        StreamingService.IStreamingService TuneIn { get; }
        StreamingService.IStreamingService CalmRadio { get; }
        StreamingService.IStreamingService Deezer { get; }
        StreamingService.IStreamingService RalvivelRadio { get; }
        ITagManager TagManager { get; }
        ohLog.ILog Log { get; }
        IWatchableThread WatchableThread { get; }
        IRegistration Registration { get; }
        IModelNewsfeed Newsfeed { get; }
        IPlaylistWriterManager PlaylistWriterManager { get; }
        IModelSearch Search { get; }
        /// <summary>
        /// Settings is typed as the concrete AppSettings class, not IAppSettings.
        /// </summary>
        AppSettings Settings { get; }
        ITicketFactory TicketFactory { get; }
        IModelAutoUpdate AutoUpdate { get; }
        INavigationController NavigationController { get; }
        IWatchable<IFeedOverrides> FeedOverrides { get; }
        IModelJalleNex JalleNex { get; }
        IPinsManager PinsManager { get; }

        /// <summary>
        /// Two overloads: one sends a whole data map, the other a single key and value pair.
        /// </summary>
        void Track(string aId, IDictionary<string, string> aData);
        void Track(string aId, string aKey, string aValue);
        /// <summary>
        /// Report takes an exception plus extra key and value data.
        /// </summary>
        void Report(Exception aException, Dictionary<string, string> aData);
        void Refresh();
    }
}
