/*
 * Builds the room-dependent state that the tile list needs and hands it to one StandardTiles,
 * which does the tile work. The constructor turns the room, the media endpoint and the room's
 * sources into watchable flags and names, through input, source and Spotify watchers and two
 * locally owned booleans. Tiles, EnabledTiles, SelectedTile and Select only forward to that
 * StandardTiles. Dispose releases the StandardTiles first and then each watcher and watchable
 * created here.
 */
using System;
using System.Collections.Generic;
using telreRen;
using CyreTro.Os.App;
using StreamingService;

namespace Kazoo.Core
{
    public class ModelStandardTiles : IStandardTiles
    {
        readonly StandardTiles iStandardTiles;
        readonly SourceEnabledWatcher iPlaylistEnabledWatcher;
        readonly SourceEnabledWatcher iSingleEnabledWatcher;
        readonly SourceEnabledWatcherRadio iRadioEnabledWatcher;
        readonly SpotifyWatcher iSpotifyWatcher;
        /// <summary>
        /// Two RoomInputs are kept: this one selects each room watcher's Unconfigured set and only
        /// its HasInputs flag is used. The next one selects Configured and only its Inputs list is
        /// used.
        /// </summary>
        private readonly RoomInputs iUnconfiguredInputsEnabledWatcher;
        private readonly RoomInputs iConfiguredInputsEnabledWatcher;
        /// <summary>
        /// Owned here and disposed here; the media endpoint watcher below is the only code in this
        /// file that updates it.
        /// </summary>
        private Watchable<bool> iHasMediaEndpoint;
        /// <summary>
        /// Owned here; updated only by the room watcher below.
        /// </summary>
        private Watchable<bool> iWatchableHasRoom;
        private IDisposable iWatcherMedia;
        private IDisposable iWatcherHasRoom;

        public ModelStandardTiles(IWatchableThread aThread, IStreamingService aTidalService, IStreamingService aQobuzService, IStreamingService aTuneInService, IStreamingService aCalmRadioService, IStreamingService aDeezerService, IStreamingService aRalvivelRadioService, IStandardHouse aHouse, IPlaylistManager aPlaylistManager, IModelStandardMedia aMedia, IWatchable<IModelRoom> aRoom, ITagManager aTagManager, IAppSettings aSettings, ohLog.ILog aLog, Pins.IPinsManager pinsManager)
        {
            iUnconfiguredInputsEnabledWatcher = new RoomInputs(aThread, aRoom, aLog,
                roomwatcher => roomwatcher.Unconfigured);

            iConfiguredInputsEnabledWatcher = new RoomInputs(aThread, aRoom, aLog,
                roomwatcher => roomwatcher.Configured);

            iPlaylistEnabledWatcher = new SourceEnabledWatcher(aThread, aRoom, r => new StandardRoomWatcherMusic(r, aLog));

            iSingleEnabledWatcher = new SourceEnabledWatcher(aThread, aRoom, r => new StandardRoomWatcherSingle(r, aLog));

            iRadioEnabledWatcher = new SourceEnabledWatcherRadio(aThread, aRoom, r => new StandardRoomWatcherRadio(r, aLog, null));

            iHasMediaEndpoint = new Watchable<bool>(aThread, "hasmediaendpoint", false);

            iWatchableHasRoom = new Watchable<bool>(aThread, "hasroom", false);

            iSpotifyWatcher = new SpotifyWatcher(aThread, aRoom, aLog);

            // Holds true only when the music endpoint is enabled and also has an endpoint, so an
            // enabled but empty endpoint still reads false.
            iWatcherMedia = aMedia.MusicEndpoint.CreateWatcher(e =>
            {
                iHasMediaEndpoint.Update(e.Enabled && e.Endpoint != null);
            });

            // Holds false both when no room model is present and when the model's Room is null.
            iWatcherHasRoom = aRoom.CreateWatcher(room =>
            {
                iWatchableHasRoom.Update(room != null && room.Room != null);
            });

            // Receives every watchable built above, so all of them must exist before this call;
            // that is why it comes last.
            iStandardTiles = new StandardTiles(aThread, aTidalService, aQobuzService, aTuneInService, aCalmRadioService, aDeezerService, aRalvivelRadioService, aPlaylistManager, iWatchableHasRoom, iUnconfiguredInputsEnabledWatcher.HasInputs,
                iPlaylistEnabledWatcher.Enabled, iRadioEnabledWatcher.Enabled, iRadioEnabledWatcher.Name, iSpotifyWatcher.Name, iSingleEnabledWatcher.Enabled,
                aHouse.HasMultiroom, aPlaylistManager.Available, iHasMediaEndpoint, iSpotifyWatcher.SourcePreset, aMedia,
                iConfiguredInputsEnabledWatcher.Inputs, aTagManager, aSettings, aLog, pinsManager);
        }

        public IEnumerable<IBrowsableTile> Tiles
        {
            get
            {
                return iStandardTiles.Tiles;
            }
        }

        public IWatchableOrdered<ITile> EnabledTiles
        {
            get
            {
                return iStandardTiles.EnabledTiles;
            }
        }

        public IWatchable<INullableValue<IBrowsableTile>> SelectedTile
        {
            get
            {
                return iStandardTiles.SelectedTile;
            }
        }

        public void Select(ITile aTile)
        {
            iStandardTiles.Select(aTile);
        }

        /// <summary>
        /// StandardTiles is disposed first because it was given the watchables owned here, which
        /// are disposed afterwards.
        /// </summary>
        public void Dispose()
        {
            iStandardTiles.Dispose();

            iWatcherMedia.Dispose();
            iHasMediaEndpoint.Dispose();

            iUnconfiguredInputsEnabledWatcher.Dispose();
            iConfiguredInputsEnabledWatcher.Dispose(); 
            iPlaylistEnabledWatcher.Dispose();
            iSingleEnabledWatcher.Dispose();
            iRadioEnabledWatcher.Dispose();
            iWatcherHasRoom.Dispose();
            iWatchableHasRoom.Dispose();
            iSpotifyWatcher.Dispose();
        }
    }
}
