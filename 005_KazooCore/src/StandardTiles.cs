/*
 * Builds the tiles that appear in the browse screen and keeps them current. The fixed service,
 * playlist, radio, inputs and optional pins tiles are built once and placed in a sectioned
 * collection that tracks which tiles are enabled. Watchers then keep that collection in sync.
 * Configured inputs become preset tiles, a Spotify source preset adds or removes one tile, and
 * each selected music endpoint gets its own My Music tile through the unordered watcher callbacks.
 * Selection is saved to app settings and published through a watchable. Select requests from the
 * messenger are rescheduled onto the watchable thread, and a request that matches no tile is held
 * for the next preset update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MvvmCross.Plugins.Messenger;
using MvvmCross.Platform;

using CyreTro.Os;
using CyreTro.Os.App;
using ohLog;

using Kazoo.Core.Pins;
using StreamingService;

namespace Kazoo.Core
{
    /// <summary>
    /// Implements the tile set and also watches the model's selected music endpoints, which is how
    /// My Music tiles are created and removed at runtime.
    /// </summary>
    public class StandardTiles :
        IStandardTiles,
        IUnorderedWatcher<Watchable<IMusicEndpoint>>
    {
        /// <summary>
        /// Thread passed to every tile and watchable built here; messenger requests are rescheduled
        /// onto it.
        /// </summary>
        private readonly IWatchableThread iThread;
        private readonly IWatchable<bool> iWatchableHasRoom;
        private readonly IWatchable<bool> iPlaylistSourceEnabled;
        private readonly ITagManager iTagManager;
        private readonly ohLog.ILog iLog;
        private readonly IWatchable<bool> iHasMediaEndpoint;
        /// <summary>
        /// Holds the fixed tiles plus any My Music tiles added at runtime. Select asserts that a
        /// browsable tile is in this list.
        /// </summary>
        private readonly IList<BrowsableTile> iBrowsableTiles;
        /// <summary>
        /// Replaced with a new list on every configured-inputs change, so it is not readonly.
        /// </summary>
        private IList<InputTile> iPresetTiles;
        /// <summary>
        /// Holds every tile, each in the section given by ESectionIndex and with an enabled flag;
        /// AllTiles and EnabledTiles are views of it.
        /// </summary>
        private readonly OrderedEnableDisableCollectionWithSectionIndexing<ITile> iOrderedTileCollections;
        /// <summary>
        /// A value without HasValue means nothing is selected, e.g. after the selected My Music
        /// tile's endpoint is removed.
        /// </summary>
        private readonly Watchable<INullableValue<IBrowsableTile>> iSelectedTile;
        private readonly IList<IDisposable> iTileWatchers;
        private readonly IAppSettings iSettings;
        private readonly MvxSubscriptionToken iMessageTileRequestToken;

        /// <summary>
        /// Checked by work that was scheduled before Dispose, so it does nothing afterwards.
        /// </summary>
        private bool iDisposed;
        /// <summary>
        /// Name from a select request that matched no tile. Select clears it, and so does every
        /// preset update.
        /// </summary>
        private string iLastRequestedPreset;

        /// <summary>
        /// Resolved when the field is initialised, before the constructor body runs, so localised
        /// tile names are available there.
        /// </summary>
        private ILocalisedTextProvider iTextProvider = Mvx.Resolve<ILocalisedTextProvider>();
        private readonly IDisposable iConfiguredInputsWatcher;

        private const string kTileMyMusic = "tile_my_music";
        private const string kTileMyPlaylists = "tile_my_playlists";
        private const string kTileRadio = "tile_radio";
        private const string kTileMultiroom = "tile_multiroom";
        private const string kTileInputs = "tile_inputs";

        private readonly IModelStandardMedia iModelMedia;
        private readonly IDisposable iSpotifyWatcher;
        private SpotifyTile iSpotifyTile;

        /// <summary>
        /// Section indexes as unsigned values: Pins 0, Standard 1, Presets 2, Spotify 3.
        /// UnorderedAdd passes the literal 1, which is Standard.
        /// </summary>
        private enum ESectionIndex
        {
            Pins,
            Standard,
            Presets,
            Spotify,
        }

        public StandardTiles(
            IWatchableThread aThread,
            IStreamingService aTidalService,
            IStreamingService aQobuzService,
            IStreamingService aTuneInService,
            IStreamingService aCalmRadioService,
            IStreamingService aDeezerService,
            IStreamingService aRalvivelRadioService,
            telreRen.IPlaylistManager aPlaylistManager,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aInputsEnabled,
            IWatchable<bool> aPlaylistSourceEnabled,
            IWatchable<bool> aRadioSourceEnabled,
            IWatchable<string> aRadioSourceName,
            IWatchable<string> aSpotifySourceName,
            IWatchable<bool> aSingleSourceEnabled,
            IWatchable<bool> aMultiroomEnabled,
            IWatchable<bool> aPlaylistManagerEnabled,
            IWatchable<bool> aHasMediaEndpoint,
            IWatchable<INullableMediaPreset> aSpotifySourcePreset,
            IModelStandardMedia aModelMedia,
            IWatchableOrdered<IMediaPreset> aConfiguredInputs,
            ITagManager aTagManager,
            IAppSettings aSettings,
            ohLog.ILog aLog,
            IPinsManager pinsManager)
        {
            iThread = aThread;
            iWatchableHasRoom = aWatchableHasRoom;
            iPlaylistSourceEnabled = aPlaylistSourceEnabled;
            iTagManager = aTagManager;
            iLog = aLog;
            iHasMediaEndpoint = aHasMediaEndpoint;
            iSettings = aSettings;
            iModelMedia = aModelMedia;
            iBrowsableTiles = new List<BrowsableTile>
            {
                new TidalTile(aThread, "TIDAL", aTidalService, aWatchableHasRoom, aPlaylistSourceEnabled, aTagManager, aLog),
                new QobuzTile(aThread, "Qobuz", aQobuzService, aWatchableHasRoom, aPlaylistSourceEnabled, aTagManager, aLog),
                new TuneInTile(aThread, "TuneIn", aTuneInService, aWatchableHasRoom, aPlaylistSourceEnabled, aSingleSourceEnabled, aTagManager, aLog),
                new CalmRadioTile(aThread, "CalmRadio", aCalmRadioService, aWatchableHasRoom, aPlaylistSourceEnabled, aSingleSourceEnabled, aTagManager, aLog)
            };

            // When the toggle is on, two more service tiles go after CalmRadio and before My
            // Playlists.
            if (Mvx.Resolve<FeatureToggles>().EnableRalvivel)
            {
                iBrowsableTiles.Add(new DeezerTile(aThread, "Deezer", aDeezerService, aWatchableHasRoom, aPlaylistSourceEnabled, aTagManager, aLog));
                iBrowsableTiles.Add(new RalvivelRadioTile(aThread, "ralvivel Radio", aRalvivelRadioService, aWatchableHasRoom, aRadioSourceEnabled, aTagManager, aLog));
            }

            iBrowsableTiles.Add(new MyPlaylistsTile(aThread, this.iTextProvider.Text(kTileMyPlaylists,"My Playlists"), aPlaylistManager, aWatchableHasRoom, aPlaylistManagerEnabled, aPlaylistSourceEnabled, aLog));
            iBrowsableTiles.Add(new RadioTile(aThread, this.iTextProvider.Text(kTileRadio, "My Radio"), aWatchableHasRoom, aRadioSourceEnabled, aRadioSourceName, aLog));
            iBrowsableTiles.Add(new InputsTile(aThread, this.iTextProvider.Text(kTileInputs,"Inputs"), aWatchableHasRoom, aInputsEnabled, aLog));

            // Inserted at index 0 so it comes first in the list and is therefore added first by
            // AddDefaultTiles.
            if (PinsManager.PinsFeatureEnabled)
            {
                iBrowsableTiles.Insert(0, new PinsTile(aThread, aWatchableHasRoom, pinsManager, aLog));
            }

            iPresetTiles = new List<InputTile>();

            iOrderedTileCollections = new OrderedEnableDisableCollectionWithSectionIndexing<ITile>(aThread, aLog);

            // Restores the saved selection from the fixed tiles only. My Music tiles do not exist
            // yet, so a saved My Music selection leaves this null until UnorderedAdd runs.
            var selectedTile = iBrowsableTiles.FirstOrDefault(t => t.SettingsId == iSettings.SelectedTile);
            iSelectedTile = new Watchable<INullableValue<IBrowsableTile>>(aThread, "selectedtile",
                new NullableValue<IBrowsableTile>(selectedTile));

            iTileWatchers = new List<IDisposable>();

            // Must run after iSelectedTile and iTileWatchers exist, because its watchers fire
            // immediately and use both.
            AddDefaultTiles();

            // Builds a new tile for each preset and publishes the new list. The old tiles are
            // taken out of the collection and only then disposed, so the collection never holds a
            // disposed tile.
            iConfiguredInputsWatcher = aConfiguredInputs.CreateWatcher(
                presets =>
                {
                    var oldPresets = iPresetTiles;
                    var newPresets = new List<InputTile>();

                    foreach (var preset in presets)
                    {
                        newPresets.Add(new InputTile(aThread, preset, aTagManager, aLog, pinsManager));
                    }

                    // Swapped before the collection update, so Dispose always finds the current
                    // list.
                    iPresetTiles = newPresets;

                    UpdatePresetTiles(newPresets, oldPresets);

                    foreach (var t in oldPresets)
                    {
                        t.Dispose();
                    }
                    oldPresets.Clear();
                }
            );

            // The existing tile is always removed first because AddSpotifyTile asserts there is
            // none. A preset with no value leaves no Spotify tile.
            iSpotifyWatcher = aSpotifySourcePreset.CreateWatcher(
                preset =>
                {
                    RemoveSpotifyTile();

                    if (preset.HasValue)
                    {
                        AddSpotifyTile(preset.Value, aSpotifySourceName);
                    }
                });

            iMessageTileRequestToken = Mvx.Resolve<IMvxMessenger>().SubscribeOnMainThread<MessageRequestSelectTile>(
                message =>
                {
                    aThread.Schedule(() =>
                    {
                        if (!iDisposed)
                        {
                            // The messenger delivers on the main thread, but the tile collections
                            // belong to iThread, so the lookup is rescheduled there. The iDisposed
                            // check covers requests that were queued before Dispose ran. Of the My
                            // Music tiles (one per selected server) the current server's is meant.
                            var tile = iOrderedTileCollections.Find(t => t.SettingsId.ToLowerInvariant() == message.Tile.ToLowerInvariant()
                                && (!(t is IMyMusicTile) || t.Id == iModelMedia.MusicEndpoint.Value.Endpoint?.Id));
                            // No match yet, e.g. an input not configured so far. The name is kept,
                            // and the next preset update plays it if a tile with that SettingsId
                            // arrives.
                            if (tile != null)
                            {
                                Select(tile);
                            }
                            else
                            {
                                iLastRequestedPreset = message.Tile;
                            }
                        }
                    });
                });

            // Registered last, so UnorderedAdd calls find the collection, settings and selection
            // watchable already built.
            iModelMedia.SelectedMusicEndpoints.AddWatcher(this);
        }
        
        /// <summary>
        /// Does nothing when there is no Spotify tile. The tile is removed from the collection
        /// before it is disposed, and the field is nulled so the next AddSpotifyTile assertion
        /// holds.
        /// </summary>
        private void RemoveSpotifyTile()
        {
            if (iSpotifyTile != null)
            {
                iOrderedTileCollections.Remove(iSpotifyTile);

                iSpotifyTile.Dispose();
                iSpotifyTile = null;
            }
        }

        private void AddSpotifyTile(IMediaPreset aSourcePreset, IWatchable<string> aName)
        {
            Do.Assert(iSpotifyTile == null);
            Do.Assert(aSourcePreset != null);

            // Added already enabled, in the last section.
            iSpotifyTile = new SpotifyTile(iThread, "Spotify", aName, aSourcePreset, iLog);
            const bool kHideMyPlaylists = false;
            const uint kSectionSpotify = (uint)ESectionIndex.Spotify;
            iOrderedTileCollections.Add(iSpotifyTile, true, kSectionSpotify, kHideMyPlaylists);
        }

        /// <summary>
        /// Adds each fixed tile disabled in its section, then attaches a watcher on its Enabled
        /// value that keeps the collection flag in step. The watcher handles are kept for Dispose.
        /// </summary>
        private void AddDefaultTiles()
        {
            foreach (var tile in iBrowsableTiles)
            {
                {
                    // The Pins tile is recognised by its Id. Every other fixed tile goes in the
                    // Standard section.
                    var section = (uint)(tile.Id == "Pins" ? ESectionIndex.Pins : ESectionIndex.Standard);
                    const bool kHideMyPlaylists = false;
                    // Fixed tiles start disabled and are enabled by the watcher below.
                    iOrderedTileCollections.Add(tile, false, section, kHideMyPlaylists);
                }

                {
                    // A Watcher is used to determine when the tile should be enabled/disabled and added/removed from the tile list
                    // Because this watch triggers immediately, the tile added above is enabled as soon as the watch is created.

                    var watcher = tile.Enabled.CreateWatcher(
                        enabled =>
                        {
                            // When a tile is disabled it stays in AllTiles but leaves
                            // EnabledTiles.
                            iOrderedTileCollections.SetEnabled(tile, enabled);

                            // Select the saved tile if nothing is selected yet
                            if (iSelectedTile.Value.HasValue == false && tile.SettingsId == iSettings.SelectedTile)
                            {
                                iSelectedTile.Update(new NullableValue<IBrowsableTile>(tile));
                            }
                        });

                    iTileWatchers.Add(watcher);
                }

                // Sets the tile's own selected flag. This is separate from iSelectedTile, which
                // the constructor and the watcher above maintain.
                tile.SetSelected(tile.SettingsId == iSettings.SelectedTile);
            }
        }

        /// <summary>
        /// Removes the old preset tiles from the collection and adds the new ones enabled in the
        /// Presets section. A pending request is matched against each new tile's SettingsId without
        /// regard to case. For example, a pending "HDMI" and a new tile with SettingsId "hdmi" give
        /// one Play call and clear the request.
        /// </summary>
        private void UpdatePresetTiles(IEnumerable<IPresetTile> newPresetTiles, IEnumerable<IPresetTile> oldPresetTiles)
        {
            const uint kSectionPresets = (uint)ESectionIndex.Presets;

            foreach (var p in oldPresetTiles.ToArray())
            {
                iOrderedTileCollections.Remove(p);
            }

            foreach (var preset in newPresetTiles)
            {
                const bool kHideMyPlaylists = false;
                iOrderedTileCollections.Add(preset, true, kSectionPresets, kHideMyPlaylists);

                if (iLastRequestedPreset != null && preset.SettingsId.ToLowerInvariant() == iLastRequestedPreset.ToLowerInvariant())
                {
                    preset.Play();
                    iLastRequestedPreset = null;
                }
            }

            // Cleared even when nothing matched, so a pending request lasts through one preset
            // update at most.
            iLastRequestedPreset = null;
        }

        /// <summary>
        /// Asserts it runs only once. The endpoint watcher is removed first so no My Music tile is
        /// added during teardown. Watchers are disposed before the tiles they update, and the
        /// collection is disposed after all tiles are removed or disposed.
        /// </summary>
        public void Dispose()
        {
            Do.Assert(!iDisposed);
            iDisposed = true;

            iModelMedia.SelectedMusicEndpoints.RemoveWatcher(this);

            RemoveSpotifyTile();
            iSpotifyWatcher.Dispose();

            iConfiguredInputsWatcher.Dispose();

            foreach (var watcher in iTileWatchers)
            {
                watcher.Dispose();
            }
            iTileWatchers.Clear();

            foreach (var tile in iBrowsableTiles)
            {
                tile.Dispose();
            }
            iBrowsableTiles.Clear();

            foreach (var tile in iPresetTiles)
            {
                tile.Dispose();
            }
            iPresetTiles.Clear();

            iOrderedTileCollections.Dispose();
            iSelectedTile.Dispose();
            iMessageTileRequestToken.Dispose();
        }

        // IStandardTiles

        public IEnumerable<IBrowsableTile> Tiles
        {
            // Returns the live list, including My Music tiles, not a copy.
            get { return iBrowsableTiles; }
        }

        public IWatchableOrdered<ITile> AllTiles
        {
            get { return iOrderedTileCollections.AllItems; }
        }

        public IWatchableOrdered<ITile> EnabledTiles
        {
            get { return iOrderedTileCollections.EnabledItems; }
        }

        public IWatchable<INullableValue<IBrowsableTile>> SelectedTile
        {
            get
            {
                return iSelectedTile;
            }
        }

        /// <summary>
        /// Browsable tiles become the selection: a My Music tile with a non-empty Id also switches
        /// the model's music endpoint. Then every tile's flag is updated, the SettingsId is saved,
        /// and the watchable is updated. Any other tile must be a preset tile; it is played and the
        /// selection stays as it was.
        /// </summary>
        public void Select(ITile aTile)
        {
            iLastRequestedPreset = null;

            if (aTile is IBrowsableTile)
            {
                Do.Assert(iBrowsableTiles.Contains(aTile));

                var browsableTile = (IBrowsableTile)aTile;

                if (aTile is IMyMusicTile)
                {
                    var tile = aTile as IMyMusicTile;
                    if (!string.IsNullOrEmpty(tile.Id))
                        iModelMedia.SetMusicEndpoint(tile.Id);
                }

                foreach (var bt in iBrowsableTiles)
                {
                    bt.SetSelected(bt == browsableTile);
                }

                iSettings.SelectedTile = browsableTile.SettingsId;
                iSelectedTile.Update(new NullableValue<IBrowsableTile>(browsableTile));
            }
            else
            {
                Do.Assert(aTile is IPresetTile);
                ((IPresetTile)aTile).Play();
            }
        }

        #region Selected Endpoint handling

        /// <summary>
        /// Open, Initialised and Close need no action; only additions and removals change the
        /// tiles.
        /// </summary>
        public void UnorderedOpen()
        {
        }

        public void UnorderedInitialised()
        {
        }

        /// <summary>
        /// Creates one My Music tile per endpoint, using the endpoint Id as the tile Id;
        /// UnorderedRemove looks tiles up by that Id. It restores the saved selection when the
        /// saved tile is "My Music" and the saved server's name equals this endpoint's name. The
        /// match is by name, not Id.
        /// </summary>
        public void UnorderedAdd(Watchable<IMusicEndpoint> aItem)
        {
            iLog.Write("Selected Endpoints Add: " + aItem.Value.Endpoint.Name + " (" + aItem.Value.Endpoint.Id + ")");

            MyMusicTile tile = new MyMusicTile(iThread, aItem.Value.Endpoint.Id, iTextProvider.Text(kTileMyMusic, "My Music"), aItem.Value.Endpoint.Name,
                                            iWatchableHasRoom, iHasMediaEndpoint, iPlaylistSourceEnabled, aItem, iTagManager, GetMediaEndpointType(aItem.Value.Endpoint), iLog);

            if (iSettings.SelectedMediaServer != null && iSettings.SelectedTile == "My Music" && aItem.Value.Endpoint.Name == iSettings.SelectedMediaServer.Name)
            {
                iSelectedTile.Update(new NullableValue<IBrowsableTile>(tile));
                tile.SetSelected(true);
            }

            const bool kHideMyPlaylists = true;
            // Goes in the Standard section. These are the only tiles added here with the
            // hide-playlists flag set.
            iOrderedTileCollections.Add(tile, true, 1, kHideMyPlaylists);
            // Added to the browsable list so the membership assertion in Select passes for this
            // tile.
            iBrowsableTiles.Add(tile);
        }

        public void UnorderedRemove(Watchable<IMusicEndpoint> aItem)
        {
            iLog.Write("Selected Endpoints Remove: " + aItem.Value.Endpoint.Name + " (" + aItem.Value.Endpoint.Id + ")");

            // Looks the tile up by endpoint Id, matching the Id given to the tile in UnorderedAdd.
            var tile = iOrderedTileCollections.Find(t => t.Id == aItem.Value.Endpoint.Id);

            Do.Assert(tile != null);
            iOrderedTileCollections.Remove(tile);
            iBrowsableTiles.Remove((BrowsableTile)tile);

            // Compares by reference. Clearing the selection lets a fixed tile's enabled watcher
            // select the saved tile again.
            if (tile == iSelectedTile.Value.Value)
            {
                iSelectedTile.Update(new NullableValue<IBrowsableTile>(null));
            }
            ((MyMusicTile)tile).Dispose();
        }

        public void UnorderedClose()
        {
        }

        /// <summary>
        /// Checks attributes in a fixed order and the first match wins. An endpoint with both
        /// "iTunes" and "Device" is classed as Itunes. One with neither that supports listing is
        /// KazooServer, and anything else is UPnP.
        /// </summary>
        private Models.MediaEndpointType GetMediaEndpointType(IProxyMediaEndpoint aEndpoint)
        {
            if (aEndpoint.Attributes.Contains("iTunes"))
            {
                return Models.MediaEndpointType.Itunes;
            }
            else if (aEndpoint.Attributes.Contains("Device"))
            {
                return Models.MediaEndpointType.Device;
            }
            else if (aEndpoint.SupportsList())
            {
                return Models.MediaEndpointType.KazooServer;
            }

            return Models.MediaEndpointType.UPnP;
        }

        #endregion Selected Endpoint handling
    }
}
