/*
 * Builds the main screen's state: the tile lists shown in the navigation drawer, the view model
 * for the selected tile, and a room status banner with a standby toggle and listener count.
 * OnInitialised subscribes to the model's tiles, selection, room, search, registration, news and
 * update sources, and to the state of each streaming service. Each source updates fields or
 * bindable properties. Changes that need a new tile view go through ShowViewModelForTile, which is
 * deferred through the iTileVMDirty flag while the app is suspended or search is showing, and
 * replayed from OnResume or when search closes. Dispose releases every watcher, messenger token
 * and tile item that OnInitialised and SynchroniseLists created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;
using MvvmCross.Plugins.Messenger;
using Kazoo.Core.Messages;
using Kazoo.Core.Models;
using Kazoo.Core.Models.Newsfeed;
using Kazoo.Core.Pins;
using Kazoo.Core.ViewModels.Types;
using peldevioRegistration;
using CyreTro.Os;
using CyreTro.Os.App;
using StreamingService;


namespace Kazoo.Core
{
    /// <summary>
    /// Main navigation view model. It is created with the model, wired up in OnInitialised, and
    /// must be disposed to release its subscriptions and the TileItem objects it owns in its three
    /// tile collections.
    /// </summary>
    public class KazooViewModel : NavigableViewModel<NavigationParameters>, IDisposable
    {
        /// <summary>
        /// Navigation id given to this view model's parameters in the constructor;
        /// BrowsableTileItem also passes it when it shows the streaming service settings screen.
        /// </summary>
        public static string kViewModelId = "__KazooViewModel__";
        private static string kSearchViewModelId = "__Search__";
        private static string kMyPlaylistsTile = "My Playlists";

        private readonly IModel iModel;
        /// <summary>
        /// Orders MyMusic tiles by subtitle when the enabled tile list is rebuilt; see TileComparer
        /// for how null tiles and null subtitles are ranked.
        /// </summary>
        private readonly TileComparer tileComparer;
        /// <summary>
        /// These three collections own their TileItem objects: SynchroniseLists disposes items it
        /// removes, and DisposeTileCollection disposes the rest at teardown. iTiles holds every
        /// enabled tile, iBrowsableTiles only BrowsableTile instances, and iConfiguredInputTiles
        /// only InputTile instances, all in the same order.
        /// </summary>
        private readonly TrulyObservableCollection<TileItem> iTiles;
        private readonly TrulyObservableCollection<TileItem> iBrowsableTiles;
        private readonly TrulyObservableCollection<TileItem> iConfiguredInputTiles;


        // Watchers
        private IDisposable iMusicEndpointWatcher;
        private IDisposable iTidalStateWatcher;
        private IDisposable iQobuzStateWatcher;
        private IDisposable iTuneInStateWatcher;
        private IDisposable iCalmRadioStateWatcher;
        private IDisposable iDeezerStateWatcher;
        private IDisposable iRalvivelRadioStateWatcher;
        private IDisposable iRegisterWatcher;
        private IDisposable iEnabledTilesWatcher;
        private IDisposable iSelectedTileWatcher;
        private IDisposable iSearchVisibleWatcher;
        private IDisposable iSearchAvailableWatcher;
        private IDisposable pinsStateWatcher;
        /// <summary>
        /// Holds the room, standby and listener count subscriptions made in OnInitialised, so
        /// Dispose can release them with one call.
        /// </summary>
        private CompositeDisposable iObservableSubscriptions;
        /// <summary>
        /// Watchers on the currently selected tile. DisposeTileWatchers releases and nulls both
        /// before SetTile creates new ones, so at most one pair is alive at a time.
        /// </summary>
        private IDisposable iTileEnabledWatcher;
        private IDisposable iTileHasLogoutWatcher;




        /// <summary>
        /// The tile whose view is on show, or null when none is selected. The Update*State handlers
        /// compare its SettingsId to decide whether a service state change should replace the
        /// current view.
        /// </summary>
        private IBrowsableTile iTile;
        /// <summary>
        /// Latest pins manager state. It stays null until the first value arrives and is read only
        /// when the Pins tile view is built, to choose between the busy view and the pins view.
        /// </summary>
        private PinsState pinsState;
        private IProxyMediaEndpoint iMusicEndpoint;
        private EStreamingServiceState iTidalState;
        private EStreamingServiceState iQobuzState;
        private EStreamingServiceState iCalmRadioState;
        private EStreamingServiceState iTuneInState;
        private EStreamingServiceState iDeezerState;
        private EStreamingServiceState iRalvivelRadioState;
        /// <summary>
        /// Set when a tile view should have changed but could not be shown because CanShowTileVM
        /// was false. ShouldRefreshTileVM reads it from OnResume and when search closes, and
        /// ShowViewModelForTile clears it.
        /// </summary>
        private bool iTileVMDirty;
        /// <summary>
        /// Mirror of the model's search visibility. While true, CanShowTileVM returns false and
        /// tile view changes are deferred.
        /// </summary>
        private bool iSearchVisible;
        private MvxSubscriptionToken iLinkToken;
        private MvxSubscriptionToken iSpotifySelectedToken;

        private bool iSearchAvailable;
        private bool iRootAvailable;
        /// <summary>
        /// RootAvailable as it was when Search was last opened; the search visibility watcher
        /// restores it when search closes.
        /// </summary>
        private bool iPreserveRootAvailable;
        private bool iHasLogout;
        private int iListenerCount;

        private readonly RoomStatus iRoomStatus;

        /// <summary>
        /// Registration URL that arrived while the app was suspended. OnResume shows it and
        /// ShowRegisterNotificationVM clears it once shown.
        /// </summary>
        private string iPendingRegistrationUrl;

        private IDisposable iAppUpdateWatcher;
        private bool iUpdateAvailable;

        private string iRoomNameAndListenerCount;

        private IDisposable iNewsfeedWatcher;
        private bool iNewsItemAvailable;
        private IModelNewsItem iNewsItem;

        private bool disposed;
        private bool fetchTabsSupported;

        /// <summary>
        /// Sets up fields only; no subscriptions are made until OnInitialised. Every streaming
        /// service state starts as Unknown, which the Show*EndpointViewModel methods map to
        /// BusyViewModel until a real state arrives.
        /// </summary>
        public KazooViewModel(IModel aModel)
            :base(aModel)
        {
            iModel = aModel;

            Parameters.Id = kViewModelId;

            this.tileComparer = new TileComparer();
            this.iRoomStatus = new RoomStatus(aModel.Settings.Room);
            // The collections are bound to the model's watchable thread, the same thread the
            // streaming service state callbacks are scheduled onto.
            this.iTiles = new TrulyObservableCollection<TileItem>(aModel.WatchableThread);
            this.iBrowsableTiles = new TrulyObservableCollection<TileItem>(aModel.WatchableThread);
            this.iConfiguredInputTiles = new TrulyObservableCollection<TileItem>(aModel.WatchableThread);
            this.pinsState = null;
            this.iTidalState = EStreamingServiceState.Unknown;
            this.iQobuzState = EStreamingServiceState.Unknown;
            this.iTuneInState = EStreamingServiceState.Unknown;
            this.iCalmRadioState = EStreamingServiceState.Unknown;
            this.iDeezerState = EStreamingServiceState.Unknown;
            this.iRalvivelRadioState = EStreamingServiceState.Unknown;

            // The fetch-tabs toggle is read once here, so changing it later has no effect on an
            // existing instance.
            fetchTabsSupported = Mvx.Resolve<FeatureToggles>().UseCyreTroFetchTabs;
        }

        /// <summary>
        /// Creates every subscription this view model holds. Each watcher, token or disposable
        /// assigned here has a matching release in Dispose, so a new subscription must be added
        /// there too.
        /// </summary>
        protected override void OnInitialised()
        {
            base.OnInitialised();


            // Tracks the "music" media endpoint so ShowMusicEndpointViewModel can build the
            // MyMusic view from the latest endpoint.
            this.iMusicEndpointWatcher = iModel.MediaEndpointManager.MediaEndpoint("music").CreateWatcher(UpdateMusicEndpoint);


            // Each streaming service state is reduced to its State value and handed to the model's
            // watchable thread before the matching Update*State handler runs, so those handlers
            // touch view model state only on that thread.
            this.iTidalStateWatcher = iModel.Tidal.CombinedState.Select(x => x.State).Subscribe(x => iModel.WatchableThread.Schedule(() => UpdateTidalState(x)));
            
            // The Deezer and ralvivel watchers exist only when this toggle is on. Otherwise their
            // states stay Unknown, which maps to BusyViewModel, and Dispose reaches these two fields
            // with ?. because they may be null.
            if (Mvx.Resolve<FeatureToggles>().EnableRalvivel)
            {
                this.iDeezerStateWatcher = iModel.Deezer.CombinedState.Select(x => x.State).Subscribe(x => iModel.WatchableThread.Schedule(() => UpdateDeezerState(x)));
                this.iRalvivelRadioStateWatcher = iModel.RalvivelRadio.CombinedState.Select(x => x.State).Subscribe(x => iModel.WatchableThread.Schedule(() => UpdateRalvivelRadioState(x)));
            }

            // Qobuz, Calm Radio and TuneIn are always watched, unlike Deezer and ralvivel above.
            this.iQobuzStateWatcher = iModel.Qobuz.CombinedState.Select(x => x.State).Subscribe(x => iModel.WatchableThread.Schedule(() => UpdateQobuzState(x)));
            this.iCalmRadioStateWatcher = iModel.CalmRadio.CombinedState.Select(x => x.State).Subscribe(x => iModel.WatchableThread.Schedule(() => UpdateCalmRadioState(x)));
            this.iTuneInStateWatcher = iModel.TuneIn.CombinedState.Select(x => x.State).Subscribe(x => iModel.WatchableThread.Schedule(() => UpdateTuneInState(x)));

            // Fires only when the Subscribing flag changes; other changes to PinsState are not
            // forwarded, so pinsState holds the object from the last change of that flag.
            this.pinsStateWatcher = iModel.PinsManager.State.ToObservable().DistinctUntilChanged(x => x.Subscribing).Subscribe(UpdatePinsState);
            
            // Emits the current room (or null) each time the model's room changes; the
            // subscriptions below share it.
            var roomObservable = iModel.Room.ToObservable().Select(room => room == null ? null : room.Room);
            this.iObservableSubscriptions = new CompositeDisposable();
            // On a room change the listener count in RoomStatus is reset to 0 at once, before the
            // listener stream for the new room reports a count.
            this.iObservableSubscriptions.Add(roomObservable.Subscribe(room =>
                {
                    this.iRoomStatus.Room = room;
                    this.iRoomStatus.Listeners = 0;
                    this.RaisePropertyChanged(() => RoomStatus);
                }));

            // Switch keeps only the standby stream of the newest room. When the room or its
            // Standby is null the inner stream is empty, so IsStandby keeps its last value rather
            // than being reset.
            this.iObservableSubscriptions.Add(roomObservable.Select(room =>
                {
                    if (room == null || room.Standby == null)
                    {
                        return Observable.Empty<EStandby?>();
                    }
                    return room.Standby.ToObservable().Select(s => (EStandby?)s);
                }).Switch().Subscribe(standby =>
                {
                    this.iRoomStatus.IsStandby = standby == EStandby.On;
                    this.RaisePropertyChanged(() => RoomStatus);
                }));

            // A null room gives an empty name, which the combined label below turns into an empty
            // string.
            var roomNameObservable = roomObservable.Select(room => room == null ? string.Empty : room.Name);
            // Follows room, then its zone sender, then that sender's listeners, and counts them; a
            // missing room, zone sender or sender yields 0. The merged room stream forces a 0 on
            // every room change, so the count from the old room never lingers.
            var listenerCountObservable = roomObservable.SwitchSafe<IStandardRoom, IZoneSender>(room => room == null ? null : room.ZoneSender, null)
                .SwitchSafe<IZoneSender, IStandardRoom>(zoneSender => zoneSender == null || zoneSender.Sender == null ? null : zoneSender.Listeners, null)
                .Select(listeners => listeners != null ? listeners.Count() : 0)
                .Merge(roomObservable.Select(room => 0));
            // ListenerCount and RoomStatus.Listeners are set together, so both bindings see the
            // same number.
            this.iObservableSubscriptions.Add(listenerCountObservable.Subscribe(listenerCount =>
            {
                ListenerCount = listenerCount;
                this.iRoomStatus.Listeners = listenerCount;
                this.RaisePropertyChanged(() => RoomStatus);
            }));

            // Builds the drawer label. For example, room name "Kitchen" with 2 listeners gives
            // "Kitchen +2", with 0 listeners gives "Kitchen", and a blank or whitespace name gives
            // an empty string whatever the count.
            this.iObservableSubscriptions.Add(roomNameObservable.CombineLatest(listenerCountObservable, (roomName, listenerCount) => !string.IsNullOrWhiteSpace(roomName) ?
                listenerCount > 0 ? $"{roomName} +{listenerCount}" : roomName : string.Empty)
                .Subscribe(name => RoomNameAndListenerCount = name));

            // A registration job is shown only if it is non-null, not Job.Empty, has a URL, and is
            // not flagged ForcedContact; all other jobs are ignored without logging.
            this.iRegisterWatcher = iModel.Registration.Action.CreateWatcher(j =>
            {
                if (j != null && j != Job.Empty && !string.IsNullOrEmpty(j.Url) && !j.ForcedContact)
                {
                    iModel.Log.Write("Registration Action updated: " + j.Url);
                    // Save URL - dialog will appear on alerts page or immediately (if visible)
                    ShowRegisterNotificationVM(j.Url);
                }
            });

            IMvxMessenger messenger = Mvx.Resolve<IMvxMessenger>();
            // Rebuilds the three tile collections whenever the enabled tile set changes. MyMusic
            // tiles come first, ordered by TileComparer, and all other tiles follow in the order
            // the model supplied.
            this.iEnabledTilesWatcher = iModel.Tiles.EnabledTiles.CreateWatcher(tiles =>
            {
                // Because a SortedSet keeps one element per comparer key, two MyMusic tiles whose
                // subtitles compare equal count as one and only the first is kept.
                SortedSet<ITile> myMusicTiles = new SortedSet<ITile>(tileComparer);
                List<ITile> othertiles = new List<ITile>();
                foreach (var tile in tiles)
                {
                    if (tile is MyMusicTile)
                    {
                        myMusicTiles.Add(tile);
                    }
                    else
                    {
                        othertiles.Add(tile);
                    }
                }

                // sort tiles so music tiles are at the beginning, followed by the other tiles in original order
                var sortedTiles = myMusicTiles.Concat(othertiles);

                // select tiles that can be browsed
                var sortedBrowsableTiles = new List<ITile>();
                // Tests the concrete BrowsableTile class, not the IBrowsableTile interface used
                // elsewhere, so only instances of that class reach iBrowsableTiles.
                foreach(var tile in sortedTiles)
                {
                    if(tile is BrowsableTile)
                    {
                        sortedBrowsableTiles.Add(tile);
                    }
                }
                              

                // sortedTiles is a lazy LINQ query, so it is enumerated again for each call that
                // uses it; the sets it reads are not changed in between, so each call sees the
                // same order.
                SynchroniseLists(sortedTiles, iTiles);
                SynchroniseLists(sortedBrowsableTiles, iBrowsableTiles);
                SynchroniseLists(sortedTiles.OfType<InputTile>(), iConfiguredInputTiles);
                this.RaisePropertyChanged(() => TilesAvailable);
            });

            // Reacts to the model's selected tile. No selection tears down the tile watchers and
            // shows the empty view; a selection hands the tile to SetTile, which creates the
            // watchers that show its view.
            this.iSelectedTileWatcher = iModel.Tiles.SelectedTile.CreateWatcher(nullableTile =>
                {
                    if (!nullableTile.HasValue)
                    {
                        DisposeTileWatchers();
                        iTile = null;

                        // Slide out the navigation drawer 
                        messenger.Publish(new MessageShowDrawer(this));

                        // select no tile
                        messenger.Publish(new MessageTileSet(this, null));

                        // Close off tile VM
                        if (CanShowTileVM())
                        {
                            // Shown directly here, not through ShowViewModelForTile, so
                            // RootAvailable is left unchanged on this path.
                            this.ShowViewModel<NoTileSelectedViewModel, NavigationParameters>(new NavigationParameters());
                        }
                        else
                        {
                            // The empty view is replayed later through ShowViewModelForTile with
                            // iTile null, which picks NoTileSelectedViewModel.
                            iTileVMDirty = true;
                        }


                        // No tile, no logout
                        HasLogout = false;
                    }
                    else
                    {
                        IBrowsableTile tile = nullableTile.Value;

                        // SetTile must run before the message is published, so iTile already
                        // points at the new tile when other handlers react.
                        SetTile(tile);

                        // Publish that we've changed tile
                        messenger.Publish(new MessageTileSet(this, tile));
                    }
                });

            // SearchAvailable follows the Available flag of the search profile currently in use.
            this.iSearchAvailableWatcher = iModel.Search.CurrentProfile.CreateWatcher(profile =>
            {
                this.SearchAvailable = profile.Available;
            });

            // Closing search restores the RootAvailable value that Search saved, then replays any
            // tile view change deferred while search was open. The replay passes whether the
            // current tile is still in iTiles as the enabled flag.
            this.iSearchVisibleWatcher = iModel.Search.Visible.CreateWatcher(visible =>
                {
                    iSearchVisible = visible;

                    if (!visible)
                    {
                        if (RootAvailable != iPreserveRootAvailable)
                        {
                            RootAvailable = iPreserveRootAvailable;
                        }
                    }
                    // CanShowTileVM reads iSearchVisible, so iSearchVisible must be updated above
                    // before this check.
                    if (ShouldRefreshTileVM())
                    {
                        ShowViewModelForTile(iTile, iTiles.Any(t => t.Tile == iTile));
                    }
                });

            // A link message runs the same Search as CommandSearch, but with the message's term
            // and without tracking.
            iLinkToken = messenger.Subscribe<MessageLink>(
                        msg => Search(msg.Term));

            // On the first Spotify tile tap the help view is always shown and the flag saved.
            // Later taps open the Spotify app only if an app store handler can be resolved, can
            // query install state and reports Spotify installed; otherwise the help view shows
            // again.
            iSpotifySelectedToken = messenger.Subscribe<SpotifyTileSelectedMessage>(
                        msg =>
                        {
                            IModelAppStoreHandler app = null;
                            bool canShowSpotify = false;

                            if (Mvx.TryResolve<IModelAppStoreHandler>(out app))
                            {
                                // app stays null when the handler cannot be resolved, but
                                // canShowSpotify is then false, so the store branch below is never
                                // reached with a null app.
                                canShowSpotify = app.CanQueryAppInstallationState && app.IsAppInstalled(EStoreApp.Spotify);
                            }
                            if (canShowSpotify && iModel.Settings.ShownSpotifyHelpDialog)
                            {
                                app.OpenStoreApp(EStoreApp.Spotify);
                            }
                            else
                            {
                                iModel.Settings.ShownSpotifyHelpDialog = true;
                                ShowViewModel<SpotifyViewModel>();
                            }
                        });

            // Both helpers do nothing when the model has no AutoUpdate or Newsfeed, leaving their
            // watcher fields null.
            CheckForAppUpdate();
            WatchNewsfeed();
        }

        /// <summary>
        /// Always false for this view model.
        /// </summary>
        public override bool IsRoot
        { 
            get
            { 
                return false; 
            }
        }

        /// <summary>
        /// Makes aDestinationList hold TileItem wrappers for exactly the tiles in
        /// aSourceEnumerable, reusing existing wrappers rather than recreating them. Items already
        /// present keep their relative order; only new items are placed by source index.
        /// </summary>
        private static void SynchroniseLists(IEnumerable<ITile> aSourceEnumerable, TrulyObservableCollection<TileItem> aDestinationList)
        {
            // The source is copied to a list once, so a lazy query is enumerated only a single
            // time here.
            List<ITile> sourceList = new List<ITile>(aSourceEnumerable);
            var sourceListSet = new HashSet<ITile>(sourceList);
            var destinationListSet = new HashSet<ITile>(aDestinationList.Select(x => x.Tile));

            // remove all items that are no longer part of the source enumerable
            var toRemove = aDestinationList.Where(t => !sourceListSet.Contains(t.Tile)).ToList();
            // Removed wrappers are disposed, which releases their watchers on the tile.
            foreach (var removeItem in toRemove)
            {
                aDestinationList.Remove(removeItem);
                removeItem.Dispose();
            }
            // add all new items to the destination list 
            int sourceIndex = 0;
            // Example: destination [A, B, C] and source [B, D, C]. A is removed and disposed,
            // leaving [B, C]; B at index 0 and C at index 2 are kept, and D is inserted at index
            // 1, giving [B, D, C]. Since every earlier source tile is already present, the insert
            // index never exceeds the list's count.
            foreach (var item in sourceList)
            {
                if (!destinationListSet.Contains(item))
                {
                    aDestinationList.Insert(sourceIndex, TileItem.Create(item));
                }
                sourceIndex += 1;
            }
        }

        /// <summary>
        /// The update badge is shown only when an update is available and no unacknowledged news
        /// item is showing, so news takes precedence over the update prompt.
        /// </summary>
        private void CheckForAppUpdate()
        {
            if (iModel.AutoUpdate != null)
            {
                this.iAppUpdateWatcher = iModel.AutoUpdate.UpdateAvailable.CreateWatcher(available =>
                {
                    this.UpdateAvailable = available && !this.NewsItemAvailable;
                });
            }
        }

        /// <summary>
        /// A news item counts as available only while it exists and is not acknowledged. Each news
        /// change also recomputes UpdateAvailable from the model's current value, so the update
        /// badge comes back once the news item is acknowledged.
        /// </summary>
        private void WatchNewsfeed()
        {
            if(iModel.Newsfeed != null)
            {
                this.iNewsfeedWatcher = iModel.Newsfeed.Current.CreateWatcher(item =>
                {
                    this.NewsItemAvailable = item.HasValue && !item.Value.IsAcknowledged;
                    this.NewsItem = item.Value;

                    // Make sure app update isn't set because we are showing news item.
                    if (iModel.AutoUpdate != null)
                    {
                        this.UpdateAvailable = iModel.AutoUpdate.UpdateAvailable.Value && !this.NewsItemAvailable;
                    }
                });
            }
        }


        /// <summary>
        /// Replays work deferred while suspended: a pending tile view change, then a pending
        /// registration prompt.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (ShouldRefreshTileVM())
            {
                ShowViewModelForTile(iTile, iTiles.Any(t => t.Tile == iTile));
            }

            // ShowRegisterNotificationVM clears iPendingRegistrationUrl once it shows the view.
            if (iPendingRegistrationUrl != null)
            {
                ShowRegisterNotificationVM(iPendingRegistrationUrl);
            }
        }

        /// <summary>
        /// Wrapper for the selected tile. First throws InvalidOperationException when iTiles holds
        /// no wrapper for iTile, including when iTile is null.
        /// </summary>
        public TileItem CurrentTileItem
        { 
            get
            {
                return iTiles.First(t => t.Tile == iTile);
            }
        }


        // Show Register Notification View Model
        private void ShowRegisterNotificationVM(string aUrl)
        {
            iModel.Log.Write($"Show RegisterNotificationViewModel: Url: {aUrl}, Suspended: {iIsSuspended}");
            // While suspended only the newest URL is kept, each one replacing the last; otherwise
            // the view is shown at once with the URL passed as an anonymous-object parameter named
            // aUrl.
            if (iIsSuspended)
            {
                iPendingRegistrationUrl = aUrl;
            }
            else
            {
                iPendingRegistrationUrl = null;

                ShowViewModel<RegisterNotificationViewModel>(
                        new
                        {
                            aUrl = aUrl
                        });
            }
        }

        // Dispose
        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body once; later calls, and calls with disposing false, do nothing. The
        /// selected tile watcher is released before the tile watchers and collections, so no
        /// selection change can create watchers or items after they are torn down.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                this.disposed = true;

                // DisposeIfDisposable is called on each field as it stands.
                iSearchAvailableWatcher.DisposeIfDisposable();
                iSearchVisibleWatcher.DisposeIfDisposable();
                iEnabledTilesWatcher.DisposeIfDisposable();
                iSelectedTileWatcher.DisposeIfDisposable();
                DisposeTileWatchers();
                iTile = null;

                // Each collection disposes its own TileItem wrappers, so a tile listed in several
                // collections has a separate wrapper disposed in each.
                DisposeTileCollection(iTiles);
                DisposeTileCollection(iBrowsableTiles);
                DisposeTileCollection(iConfiguredInputTiles);

                pinsStateWatcher.DisposeIfDisposable();

                iMusicEndpointWatcher.DisposeIfDisposable();
                iTidalStateWatcher.DisposeIfDisposable();
                iQobuzStateWatcher.DisposeIfDisposable();
                iTuneInStateWatcher.DisposeIfDisposable();
                iCalmRadioStateWatcher.DisposeIfDisposable();
                iDeezerStateWatcher?.DisposeIfDisposable();
                iRalvivelRadioStateWatcher?.DisposeIfDisposable();

                iRegisterWatcher.DisposeIfDisposable();

                // The update and news watchers exist only when the model had AutoUpdate or
                // Newsfeed, hence the null checks; the fields are nulled after disposal.
                if (iAppUpdateWatcher != null)
                {
                    this.iAppUpdateWatcher.Dispose();
                    this.iAppUpdateWatcher = null;
                }

                if (this.iNewsfeedWatcher != null)
                {
                    this.iNewsfeedWatcher.Dispose();
                    this.iNewsfeedWatcher = null;
                }

                iLinkToken.DisposeIfDisposable();
                iSpotifySelectedToken.DisposeIfDisposable();
                iObservableSubscriptions.DisposeIfDisposable();
            }
        }

        /// <summary>
        /// Disposes every wrapper before clearing the list, since Clear alone would drop them
        /// without releasing their watchers; the collection itself is then disposed.
        /// </summary>
        private static void DisposeTileCollection(TrulyObservableCollection<TileItem> aTiles)
        {
            foreach (TileItem i in aTiles)
            {
                i.Dispose();
            }
            aTiles.Clear();
            aTiles.Dispose();
        }

        // Public accessors

        public IList<TileItem> Tiles
        {
            get
            { 
                return iTiles;
            }
        }

        public IList<TileItem> BrowsableTiles
        {
            get
            {
                return iBrowsableTiles;
            }
        }

        public IList<TileItem> ConfiguredInputTiles
        {
            get
            {
                return iConfiguredInputTiles;
            }
        }

        /// <summary>
        /// Raised by the enabled tiles watcher after the lists are rebuilt, because iTiles changes
        /// do not raise it on their own.
        /// </summary>
        public bool TilesAvailable
        {
            get
            {
                return iTiles.Any();
            }
        }

        /// <summary>
        /// Each setter raises PropertyChanged even when the value is unchanged.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                return this.iUpdateAvailable;
            }
            set
            {
                this.iUpdateAvailable = value;
                this.RaisePropertyChanged(() => UpdateAvailable);
            }
        }

        public bool NewsItemAvailable
        {
            get
            {
                return this.iNewsItemAvailable;
            }
            set
            {
                this.iNewsItemAvailable = value;
                this.RaisePropertyChanged(() => NewsItemAvailable);
            }
        }

        public IModelNewsItem NewsItem
        {
            get
            { 
                return this.iNewsItem;
            }
            set
            {
                this.iNewsItem = value;
                this.RaisePropertyChanged(() => NewsItem);
            }
        }


        /// <summary>
        /// True only while the UPnP MyMusic view is shown: ShowViewModelForTile sets it false
        /// before choosing a view, and ShowMusicEndpointViewModel sets it true on its last branch.
        /// </summary>
        public bool RootAvailable
        {
            get
            {
                return iRootAvailable;
            }
            set
            {
                iRootAvailable = value;
                this.RaisePropertyChanged(() => RootAvailable);
            }
        }

        public bool SearchAvailable
        {
            get
            {
                return iSearchAvailable;
            }
            set
            {
                iSearchAvailable = value;
                this.RaisePropertyChanged(() => SearchAvailable);
            }
        }

        public RoomStatus RoomStatus
        {
            get
            {
                return this.iRoomStatus;
            }
        }

        public string RoomNameAndListenerCount
        {
            get
            {
                return this.iRoomNameAndListenerCount;
            }
            set
            {
                this.iRoomNameAndListenerCount = value;
                this.RaisePropertyChanged(() => RoomNameAndListenerCount);
            }
        }

        /// <summary>
        /// Follows the LogoutEnabled value of the selected tile through iTileHasLogoutWatcher, and
        /// is set false when nothing is selected.
        /// </summary>
        public bool HasLogout
        {
            get
            {
                return iHasLogout;
            }
            private set
            {
                iHasLogout = value;
                this.RaisePropertyChanged(() => HasLogout);
            }
        }

        /// <summary>
        /// Set only by the listener count subscription in OnInitialised.
        /// </summary>
        public int ListenerCount
        {
            get
            {
                return iListenerCount;
            }
            private set
            {
                iListenerCount = value;
                this.RaisePropertyChanged(() => ListenerCount);
            }
        }


        // Commands

        public ICommand CommandShowNewsItem
        {
            get
            {
                // Each access builds a new command. Showing a news item acknowledges it first,
                // which through the news watcher hides the news badge and can bring back the
                // update badge.
                return new MvxCommand(() =>
                                      {
                    if(iNewsItem != null)
                    {
                        iModel.Newsfeed.Acknowledge(iNewsItem);
                        ShowViewModel<NewsItemViewModel>();
                    }
                });
            }
        }

        public ICommand CommandAcknowledgeNewsItem
        {
            get
            {
                // Acknowledges without opening the item; nothing happens when no news item has
                // been received.
                return new MvxCommand(() =>
                                      {
                    if(iNewsItem != null)
                    {
                        iModel.Newsfeed.Acknowledge(iNewsItem);
                    }
                });
            }
        }

        public ICommand CommandShowUpdate
        {
            get
            {
                // Opens the update view only when AutoUpdate exists and reports update details;
                // tracking is sent only when the view is shown.
                return new MvxCommand(() =>
                    {
                    if(iModel.AutoUpdate != null)
                    {
						var details = iModel.AutoUpdate.AvailableUpdateDetails;
						if (details != null )
                        {
							ShowViewModel<ShowUpdateViewModel>();
							iModel.Track("UpdateAction", new Dictionary<string, string> { { "Action", "Prompt" } });
                        }
                    }
                });
            }
        }

        public ICommand CommandRooms
        {
            get
            {
                // Opens the rooms view and records the open with the tracker.
                return new MvxCommand(() =>
                    {
                        ShowViewModel<RoomsViewModel>();
                        iModel.Track("RoomsAction", new Dictionary<string, string> { { "Action", "Open" } });
                    }
                );
            }
        }

        public ICommand CommandPlaylist
        {
            get
            {
                return new MvxCommand(() =>
                    {
                        ShowViewModel<Playlists.PlaylistViewModel>();
                        iModel.Track("PlaylistAction", new Dictionary<string, string> { { "Action", "Open" } });
                    }
                );
            }
        }

        public ICommand CommandSettings
        {
            get
            {
                return new MvxCommand(() =>
                    {
                        // The settings view gets its own fixed navigation id.
                        this.ShowViewModel<SettingsTabbedViewModel, NavigationParameters>(new NavigationParameters { Id = "__Settings__" });
                    }
                );
            }
        }

        public ICommand CommandSet
        {
            get
            {
                // Asks the model to select the tile, then, for browsable tiles only, publishes
                // MessageTileSet and sends tracking events. A null item or a null tile is ignored.
                // The model's selection watcher also publishes MessageTileSet when the selection
                // changes.
                return new MvxCommand<TileItem>(t =>
                    {
                        if (t == null)
                        {
                            return;
                        }
                        ITile tile = t.Tile;
                        if (tile == null)
                        {
                            return;
                        }
                        iModel.Tiles.Select(tile);
                        if (tile is IBrowsableTile)
                        { 
                            Mvx.Resolve<IMvxMessenger>().Publish(new MessageTileSet(this, tile));


                            // Track event
                            iModel.Track("SelectSource", new Dictionary<string, string> { { "SourceType", GetTileType(tile) } });

                            // myMusic types

                            if (tile is IMyMusicTile)
                            {
                                IMyMusicTile myMusicTile = tile as IMyMusicTile;
                                // Device endpoints are tracked as "Device", then iTunes endpoints
                                // as "iTunes", and all others as "Music".
                                var myMusicType = myMusicTile.Endpoint.IsDevice() ? "Device" : myMusicTile.Endpoint.IsItunes() ? "iTunes" : "Music";
                                iModel.Track("SelectSource", new Dictionary<string, string> { { "MyMusicType", myMusicType } });
                                iModel.Track("SelectSource", new Dictionary<string, string> { { "MyMusicManufacturer", myMusicTile.Endpoint.ManufacturerName } });
                            }
                        }
                    });
            }
        }

        public ICommand CommandRoot
        {
            get
            {
                return new MvxCommand(() =>
                    {
                        iModel.NavigationController.MainFrameNavigateRoot();
                    });
            }
        }

        /// <summary>
        /// Maps a tile to the source type name sent with tracking events. Any MyMusic tile is
        /// "MUSICLIBRARY" whatever its settings id.
        /// </summary>
        private string GetTileType(ITile aTile)
        {
            // If we have a MyMusicTile we use that as the music library type
            if (aTile is IMyMusicTile)
            {
                return "MUSICLIBRARY";
            }

            // Matching is exact and case sensitive, so "tidal" falls to the default; "Inputs" and
            // any unlisted id both give "EXTERNAL".
            switch (aTile.SettingsId)
            {
                case "TIDAL": return "TIDAL";
                case "Qobuz": return "QOBUZ";
                case "TuneIn": return "TUNEIN";
                case "CalmRadio": return "CALMRADIO";
                case "Deezer": return "DEEZER";
                case "ralvivel Radio": return "RALVIVEL_RADIO";
                case "Radio": return "RADIO";
                case "My Playlists": return "PLAYLISTS";
                case "Spotify": return "SPOTIFY";
                case "Inputs": return "EXTERNAL";
                default: return "EXTERNAL";
            }
        }

        /// <summary>
        /// Opens search for the current tile. RootAvailable is saved and cleared in every case, but
        /// the search view is shown only when the tile is an IMediaEndpointTile.
        /// </summary>
        private void Search(string aTerm)
        {
            // The saved value is restored by the search visibility watcher when search closes.
            iPreserveRootAvailable = RootAvailable;

            RootAvailable = false;

            // The tile id is passed both as TileId and as MediaEndpointId; a null or empty term is
            // sent as an empty string.
            var tile = iTile as IMediaEndpointTile;
            if (tile != null)
            {
                this.ShowViewModel<SearchViewModel, MediaEndpointSearchTabbedNavigationParameters>(new MediaEndpointSearchTabbedNavigationParameters
                {
                    Id = kSearchViewModelId,
                    TileId = tile.Id,
                    Search = string.IsNullOrEmpty(aTerm) ? string.Empty : aTerm,
                    MediaEndpointId = tile.Id,
                    MediaEndpointType = tile.MediaEndpointType,
                });
            }
        }

        public ICommand CommandSearch
        {
            get
            {
                // Opens search with no term, then records the action.
                return new MvxCommand(() =>
                {
                    Search(null);

                    // Track search action
                    iModel.Track("Search", new Dictionary<string, string> { { "Action", "Open" } });
                });
            }
        }

        public ICommand CommandLogout
        {
            get
            {
                // Opens the settings view of the selected tile when it is a StreamingServiceTile;
                // any other selected tile does nothing.
                return new MvxCommand(() =>
                {
                    StreamingServiceTile tile = iModel.Tiles.SelectedTile.Value.Value as StreamingServiceTile;
                    if(tile != null)
                    {
                        this.ShowViewModel<StreamingServiceSettingsViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters
                        {
                            ServiceId = tile.Id
                        });
                    }
                });
            }
        }

        public ICommand CommandLaunchUri
        {
            get
            {
                // Launch errors are caught and logged, so a bad URI does not escape the command.
                return new MvxCommand<Uri>(uri => 
                    {
                        try
                        {
                            var launcher = new UriLauncher();
                            launcher.Launch(uri);
                        }
                        catch(Exception e)
                        {
                            iModel.Log.Write($"Error launching Uri: {uri}, {e}");
                        }
                    }
                );
            }
        }

        public ICommand CommandStandby
        {
            get
            {
                // Toggles standby on the current room and does nothing without one. The tracked
                // action names the new state: a room that was in standby is reported as
                // "StandbyOff".
                return new MvxCommand(() =>
                    {
                        if(iRoomStatus.Room == null)
                        {
                            return;
                        }

                        var standby = iRoomStatus.IsStandby;
                        iRoomStatus.Room.SetStandby(!standby);

                        iModel.Track("RoomsAction", new Dictionary<string, string> { { "Action", standby ? "StandbyOff" : "StandbyOn" } });
                    });
            }
        }

        /// <summary>
        /// Releases the selected tile's watchers and nulls the fields, so calling it again is
        /// harmless.
        /// </summary>
        private void DisposeTileWatchers()
        {
            if (iTileEnabledWatcher != null)
            {
                iTileEnabledWatcher.Dispose();
                iTileEnabledWatcher = null;
            }
            if (iTileHasLogoutWatcher != null)
            {
                iTileHasLogoutWatcher.Dispose();
                iTileHasLogoutWatcher = null;
            }
        }

        /// <summary>
        /// Makes aTile the current tile. Old watchers are released first, so events from the
        /// previous tile cannot reach the view once a new one is chosen.
        /// </summary>
        private void SetTile(IBrowsableTile aTile)
        {
            Do.Assert(aTile != null);

            DisposeTileWatchers();
            
            // Each Enabled change rebuilds the tile view, or marks it dirty when it cannot be
            // shown now. The lambda uses aTile, not iTile, so it always refers to this tile.
            this.iTileEnabledWatcher = aTile.Enabled.CreateWatcher(enabled =>
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }
                else
                {
                    ShowViewModelForTile(aTile, enabled);
                }
            });

            // Keeps HasLogout in step with the tile's LogoutEnabled value.
            this.iTileHasLogoutWatcher = aTile.LogoutEnabled.CreateWatcher(hasLogout =>
            {
                HasLogout = hasLogout;
            });


            // iTile is set after both watchers exist.
            iTile = aTile;
        }

        /// <summary>
        /// True only when a deferred change is waiting and a view can be shown now.
        /// </summary>
        private bool ShouldRefreshTileVM()
        {
            return iTileVMDirty && CanShowTileVM();
        }

        /// <summary>
        /// A tile view may be shown only while the app is not suspended and search is not visible.
        /// </summary>
        private bool CanShowTileVM()
        {
            return !iIsSuspended && !iSearchVisible;
        }

        /// <summary>
        /// Picks and shows the view model for a tile, or the empty view for a null tile.
        /// RootAvailable is cleared first and set again only by the UPnP MyMusic branch. Streaming
        /// service tiles go by SettingsId to the matching Show*EndpointViewModel, which reads that
        /// service's stored state.
        /// </summary>
        private void ShowViewModelForTile(ITile aTile, bool aEnabled)
        {
            RootAvailable = false;

            if (aTile == null)
            {
                this.ShowViewModel<NoTileSelectedViewModel, NavigationParameters>(new NavigationParameters());
            }
            else
            {
                switch (aTile.Type)
                {
                    case ETileType.EInputs:
                        this.ShowViewModel<InputsViewModel, NavigationParameters>(new NavigationParameters { Id = "Tile.Inputs" });
                        break;

                    case ETileType.EMyMusic:
                        ShowMusicEndpointViewModel((aTile as IMyMusicTile).MediaEndpointType, aEnabled);
                        break;

                    case ETileType.EMyPlaylists:
                        this.ShowViewModel<MyPlaylistsListViewModel, MediaEndpointTabbedNavigationParameters>(new MediaEndpointTabbedNavigationParameters()
                        {
                            MediaEndpointType = MediaEndpointType.Playlists,
                            Title = kMyPlaylistsTile,
                            TagId = iModel.TagManager.Playlist.Playlist.Id,
                            MediaEndpointId = "playlists",
                            Id = string.Format("Tile.{0}", "playlists")
                        });
                        break;

                    case ETileType.ERadio:
                        this.ShowViewModel<RadioViewModel, NavigationParameters>(new NavigationParameters { Id = "Tile.Radio" });
                        break;

                    case ETileType.EStreamingService:
                        if (aTile.SettingsId == "TIDAL")
                        {
                            ShowTidalEndpointViewModel();
                        }
                        else if (aTile.SettingsId == "Qobuz")
                        {
                            ShowQobuzEndpointViewModel();
                        }
                        else if (aTile.SettingsId == "TuneIn")
                        {
                            ShowTuneInEndpointViewModel();
                        }
                        else if (aTile.SettingsId == "CalmRadio")
                        {
                            ShowCalmRadioEndpointViewModel();
                        }
                        else if (aTile.SettingsId == "Deezer")
                        {
                            ShowDeezerEndpointViewModel();
                        }
                        else if (aTile.SettingsId == "ralvivel Radio")
                        {
                            ShowRalvivelRadioEndpointViewModel();
                        }
                        else
                        {
                            Do.Assert(false);
                        }
                        break;

                    // pinsState is read here, so the Pins view depends on UpdatePinsState having
                    // received a value.
                    case ETileType.EPins:
                        if (pinsState.Subscribing)
                        {
                            this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                        }
                        else
                        {
                            this.ShowViewModel<Kazoo.Core.Pins.ViewModels.PinsViewModel, NavigationParameters>(new NavigationParameters { Id = "Tile.Pins" });
                        }
                        break;

                    default: Do.Assert(false); break;
                }
            }

            // Cleared on every path, including the asserting ones, so a refresh is not replayed
            // twice.
            iTileVMDirty = false;
        }

        /// <summary>
        /// Only stores the endpoint; the view is rebuilt when the tile is next shown.
        /// </summary>
        private void UpdateMusicEndpoint(INeverNull<IProxyMediaEndpoint> aMusicEndpoint)
        {
            iMusicEndpoint = aMusicEndpoint.Value;
        }

        /// <summary>
        /// Stores the state and, when the Pins tile is current, rebuilds its view or marks it dirty
        /// if it cannot be shown now.
        /// </summary>
        private void UpdatePinsState(PinsState newPinState)
        {
            pinsState = newPinState;
            if (iTile != null && iTile.SettingsId == "Pins")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }
                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Every Update*State handler follows the same steps: store the state, and only if the
        /// current tile's SettingsId names this service, rebuild its view from the tile's current
        /// Enabled value or mark it dirty for later. States for other services are stored without
        /// affecting the view.
        /// </summary>
        private void UpdateTidalState(EStreamingServiceState aState)
        {
            iTidalState = aState;

            if (iTile != null && iTile.SettingsId == "TIDAL")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }

                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Same steps as UpdateTidalState for the "Qobuz" tile.
        /// </summary>
        private void UpdateQobuzState(EStreamingServiceState aState)
        {
            iQobuzState = aState;

            if (iTile != null && iTile.SettingsId == "Qobuz")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }

                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Same steps as UpdateTidalState for the "CalmRadio" tile.
        /// </summary>
        private void UpdateCalmRadioState(EStreamingServiceState aState)
        {
            iCalmRadioState = aState;

            if (iTile != null && iTile.SettingsId == "CalmRadio")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }

                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Same steps as UpdateTidalState for the "TuneIn" tile.
        /// </summary>
        private void UpdateTuneInState(EStreamingServiceState aState)
        {
            iTuneInState = aState;

            if (iTile != null && iTile.SettingsId == "TuneIn")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }

                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Same steps as UpdateTidalState for the "Deezer" tile; it only runs when the Deezer
        /// watcher exists.
        /// </summary>
        private void UpdateDeezerState(EStreamingServiceState state)
        {
            iDeezerState = state;

            if (iTile != null && iTile.SettingsId == "Deezer")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }

                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Same steps as UpdateTidalState for the "ralvivel Radio" tile; it only runs when the
        /// ralvivel watcher exists.
        /// </summary>
        private void UpdateRalvivelRadioState(EStreamingServiceState state)
        {
            iRalvivelRadioState = state;

            if (iTile != null && iTile.SettingsId == "ralvivel Radio")
            {
                if (!CanShowTileVM())
                {
                    iTileVMDirty = true;
                    return;
                }

                ShowViewModelForTile(iTile, iTile.Enabled.Value);
            }
        }

        /// <summary>
        /// Chooses the MyMusic view from what the music endpoint supports, checking in order: tabs,
        /// list, a "Device" attribute, then plain UPnP browsing. Any disabled tile or missing
        /// endpoint shows the busy view.
        /// </summary>
        private void ShowMusicEndpointViewModel(MediaEndpointType aMediaEndpointType, bool aEnabled)
        {
            if (aEnabled && iMusicEndpoint != null)
            {
                // Tabs are used only when the toggle read in the constructor is on and the
                // endpoint supports them.
                if (fetchTabsSupported && iMusicEndpoint.SupportsTabs())
                {
                    string[] languages = new string[] { Mvx.Resolve<ILocalisedTextProvider>().Language };
                    // The view appears only when FetchTabs calls back. The callback reads
                    // iMusicEndpoint when it runs, not when the fetch started, so its id and name
                    // come from the endpoint current at that moment.
                    iMusicEndpoint.FetchTabs(tabs =>
                    {
                        this.ShowViewModel<MyMusicTabbedViewModel, MediaEndpointNavigationParameters>(new MediaEndpointNavigationParameters()
                        {
                            MediaEndpointId = iMusicEndpoint.Id,
                            MediaEndpointType = aMediaEndpointType,
                            TabContent = tabs,
                            Id = $"Tile.music.{iMusicEndpoint.Id}",
                            Title = iMusicEndpoint.Name
                        });
                    }, languages);
                }
                else if (iMusicEndpoint.SupportsList())
                {
                    // List-capable device endpoints get the single track view with an empty datum;
                    // other list-capable types get the tabbed view with the caller's endpoint
                    // type.
                    if (aMediaEndpointType == MediaEndpointType.Device)
                    {
                        this.ShowViewModel<SimpleHeaderWithActionsTrackViewModel, MediaEndpointNavigationParameters>(
                            new MediaEndpointNavigationParameters()
                            {
                                MediaEndpointId = iMusicEndpoint.Id,
                                MediaEndpointType = MediaEndpointType.Device,
                                DatumJson = string.Empty,
                                Title = iMusicEndpoint.Name,
                                Id = $"Tile.music.{iMusicEndpoint.Id}"
                            });
                    }
                    else
                    {
                        this.ShowViewModel<MyMusicTabbedViewModel, MediaEndpointNavigationParameters>(
                            new MediaEndpointNavigationParameters()
                            {
                                MediaEndpointId = iMusicEndpoint.Id,
                                MediaEndpointType = aMediaEndpointType,
                                Id = $"Tile.music.{iMusicEndpoint.Id}"
                            });
                    }
                }
                else if (iMusicEndpoint.Attributes.Contains("Device"))
                {
                    // Endpoints without list support but marked with a "Device" attribute are
                    // shown as a device, whatever type the tile reported.
                    this.ShowViewModel<SimpleHeaderWithActionsTrackViewModel, MediaEndpointNavigationParameters>(
                            new MediaEndpointNavigationParameters()
                            {
                                MediaEndpointId = iMusicEndpoint.Id,
                                MediaEndpointType = MediaEndpointType.Device,
                                DatumJson = string.Empty,
                                Id = $"Tile.music.{iMusicEndpoint.Id}",
                                Title = iMusicEndpoint.Name
                            });
                }
                else
                {
                    // This is the only branch that sets RootAvailable, so root navigation is
                    // offered only for the plain UPnP views.
                    RootAvailable = true;

                    if (iModel.Settings.BrowseView == EBrowseView.Grid)
                    {
                        this.ShowViewModel<MyMusicViewModel, MediaEndpointNavigationParameters>(
                            new MediaEndpointNavigationParameters()
                            {
                                MediaEndpointId = iMusicEndpoint.Id,
                                MediaEndpointType = MediaEndpointType.UPnP,
                                DatumJson = string.Empty,
                                Id = $"Tile.music.{iMusicEndpoint.Id}"
                            });
                    }
                    else
                    {
                        this.ShowViewModel<MyMusicTrackViewModel, MediaEndpointNavigationParameters>(
                            new MediaEndpointNavigationParameters()
                            {
                                MediaEndpointId = iMusicEndpoint.Id,
                                MediaEndpointType = MediaEndpointType.UPnP,
                                DatumJson = string.Empty,
                                Id = $"Tile.music.{iMusicEndpoint.Id}"
                            });
                    }
                }
            }
            else
            {
                // Shown until the tile is enabled and the music endpoint has arrived.
                this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
            }
        }

        /// <summary>
        /// Maps the TIDAL state to a view model. Unlike the other services here, OAuthLoginError goes
        /// to the error view rather than to login.
        /// </summary>
        private void ShowTidalEndpointViewModel()
        {
            // Every service state switch maps Unknown and Busy to the busy view and asserts on any
            // state it does not list; ServiceId names the service for the login, error,
            // unsupported and disabled views.
            switch (iTidalState)
            {
                case EStreamingServiceState.Available:
                    this.ShowViewModel<TidalViewModel, NavigationParameters>(new NavigationParameters { Id = string.Format("Tile.{0}", "tidal") });
                    break;

                case EStreamingServiceState.UPLoginError:
                case EStreamingServiceState.OAuthLoginError:
                    this.ShowViewModel<ErrorViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tidalhifi.com" });
                    break;

                case EStreamingServiceState.UPLogin:
                case EStreamingServiceState.OAuthLogin:
                    this.ShowViewModel<LoginViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tidalhifi.com" });
                    break;

                case EStreamingServiceState.Unsupported:
                    this.ShowViewModel<UnsupportedViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tidalhifi.com" });
                    break;

                case EStreamingServiceState.Disabled:
                    this.ShowViewModel<DisabledViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tidalhifi.com" });
                    break;

                case EStreamingServiceState.Unknown:
                case EStreamingServiceState.Busy:
                    this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        private void ShowCalmRadioEndpointViewModel()
        {
            // OAuthLoginError goes to login here, as it does for Qobuz, TuneIn, Deezer and ralvivel.
            switch (iCalmRadioState)
            {
                case EStreamingServiceState.Available:
                    this.ShowViewModel<CalmRadioViewModel, NavigationParameters>(new NavigationParameters { Id = string.Format("Tile.{0}", "calmradio") });
                    break;

                case EStreamingServiceState.UPLoginError:
                    this.ShowViewModel<ErrorViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "calmradio.com" });
                    break;

                case EStreamingServiceState.UPLogin:
                case EStreamingServiceState.OAuthLogin:
                case EStreamingServiceState.OAuthLoginError:
                    this.ShowViewModel<LoginViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "calmradio.com" });
                    break;

                case EStreamingServiceState.Unsupported:
                    this.ShowViewModel<UnsupportedViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "calmradio.com" });
                    break;

                case EStreamingServiceState.Disabled:
                    this.ShowViewModel<DisabledViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "calmradio.com" });
                    break;

                case EStreamingServiceState.Unknown:
                case EStreamingServiceState.Busy:
                    this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// Qobuz maps its states the same way as Calm Radio, sending OAuthLoginError to login and
        /// only UPLoginError to the error view.
        /// </summary>
        private void ShowQobuzEndpointViewModel()
        {
            switch (iQobuzState)
            {
                case EStreamingServiceState.Available:
                    this.ShowViewModel<QobuzViewModel, NavigationParameters>(new NavigationParameters { Id = string.Format("Tile.{0}", "qobuz") });
                    break;

                case EStreamingServiceState.UPLoginError:
                    this.ShowViewModel<ErrorViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "qobuz.com" });
                    break;

                case EStreamingServiceState.UPLogin:
                case EStreamingServiceState.OAuthLogin:
                case EStreamingServiceState.OAuthLoginError:
                    this.ShowViewModel<LoginViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "qobuz.com" });
                    break;

                case EStreamingServiceState.Unsupported:
                    this.ShowViewModel<UnsupportedViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "qobuz.com" });
                    break;

                case EStreamingServiceState.Disabled:
                    this.ShowViewModel<DisabledViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "qobuz.com" });
                    break;

                case EStreamingServiceState.Unknown:
                case EStreamingServiceState.Busy:
                    this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// TuneIn has no dedicated view; when available it is browsed as a media endpoint in the
        /// track view with endpoint id "tunein" and the TuneIn endpoint type.
        /// </summary>
        private void ShowTuneInEndpointViewModel()
        {
            switch (iTuneInState)
            {
                case EStreamingServiceState.Available:
                    this.ShowViewModel<MyMusicTrackViewModel, MediaEndpointNavigationParameters>(
                        new MediaEndpointNavigationParameters()
                        {
                            MediaEndpointId = "tunein",
                            MediaEndpointType = MediaEndpointType.TuneIn,
                            DatumJson = string.Empty,
                            Id = string.Format("Tile.{0}", "tunein")
                        });
                    break;

                case EStreamingServiceState.UPLoginError:
                    this.ShowViewModel<ErrorViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tunein.com" });
                    break;

                case EStreamingServiceState.UPLogin:
                case EStreamingServiceState.OAuthLogin:
                case EStreamingServiceState.OAuthLoginError:
                    this.ShowViewModel<LoginViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tunein.com" });
                    break;

                case EStreamingServiceState.Unsupported:
                    this.ShowViewModel<UnsupportedViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tunein.com" });
                    break;

                case EStreamingServiceState.Disabled:
                    this.ShowViewModel<DisabledViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "tunein.com" });
                    break;

                case EStreamingServiceState.Unknown:
                case EStreamingServiceState.Busy:
                    this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// When available, Deezer is browsed in the track view as endpoint "deezer.com" with the
        /// Deezer endpoint type; other states map as for Calm Radio.
        /// </summary>
        private void ShowDeezerEndpointViewModel()
        {
            switch (iDeezerState)
            {
                case EStreamingServiceState.Available:
                    this.ShowViewModel<MyMusicTrackViewModel, MediaEndpointNavigationParameters>(
                        new MediaEndpointNavigationParameters()
                        {
                            MediaEndpointId = "deezer.com",
                            MediaEndpointType = MediaEndpointType.Deezer,
                            DatumJson = string.Empty,
                            Id = string.Format("Tile.{0}", "deezer.com")
                        });
                    break;

                case EStreamingServiceState.UPLoginError:
                    this.ShowViewModel<ErrorViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "deezer.com" });
                    break;

                case EStreamingServiceState.UPLogin:
                case EStreamingServiceState.OAuthLogin:
                case EStreamingServiceState.OAuthLoginError:
                    this.ShowViewModel<LoginViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "deezer.com" });
                    break;

                case EStreamingServiceState.Unsupported:
                    this.ShowViewModel<UnsupportedViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "deezer.com" });
                    break;

                case EStreamingServiceState.Disabled:
                    this.ShowViewModel<DisabledViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "deezer.com" });
                    break;

                case EStreamingServiceState.Unknown:
                case EStreamingServiceState.Busy:
                    this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// When available, ralvivel radio is browsed in the track view as endpoint
        /// "ralvivel.radio", passing the Deezer endpoint type; other states map as for Calm Radio.
        /// </summary>
        private void ShowRalvivelRadioEndpointViewModel()
        {
            switch (iRalvivelRadioState)
            {
                case EStreamingServiceState.Available:
                    this.ShowViewModel<MyMusicTrackViewModel, MediaEndpointNavigationParameters>(
                        new MediaEndpointNavigationParameters()
                        {
                            MediaEndpointId = "ralvivel.radio",
                            MediaEndpointType = MediaEndpointType.Deezer,
                            DatumJson = string.Empty,
                            Id = string.Format("Tile.{0}", "ralvivel.radio")
                        });
                    break;

                case EStreamingServiceState.UPLoginError:
                    this.ShowViewModel<ErrorViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "ralvivel.radio" });
                    break;

                case EStreamingServiceState.UPLogin:
                case EStreamingServiceState.OAuthLogin:
                case EStreamingServiceState.OAuthLoginError:
                    this.ShowViewModel<LoginViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "ralvivel.radio" });
                    break;

                case EStreamingServiceState.Unsupported:
                    this.ShowViewModel<UnsupportedViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "ralvivel.radio" });
                    break;

                case EStreamingServiceState.Disabled:
                    this.ShowViewModel<DisabledViewModel, StreamingServiceNavigationParameters>(new StreamingServiceNavigationParameters { ServiceId = "ralvivel.radio" });
                    break;

                case EStreamingServiceState.Unknown:
                case EStreamingServiceState.Busy:
                    this.ShowViewModel<BusyViewModel, NavigationParameters>(new NavigationParameters());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// Orders tiles by subtitle using ordinal comparison. A null tile or null subtitle counts
        /// as an empty string and sorts first, and case matters: "B" sorts before "a" because
        /// uppercase letters have lower code points.
        /// </summary>
        class TileComparer : IComparer<ITile>
        {
            public int Compare(ITile x, ITile y)
            {
                string sortingKeyOne = x?.SubTitle?.Value ?? string.Empty;
                string sortingKeyTwo = y?.SubTitle?.Value ?? string.Empty;
                return StringComparer.Ordinal.Compare(sortingKeyOne, sortingKeyTwo);
            }
        }

        /// <summary>
        /// Drawer item wrapping one tile. It mirrors the tile's title and subtitle through watchers
        /// that Dispose releases, and subclasses set the image and extra state.
        /// </summary>
        public abstract class TileItem : NavigableViewModel<NavigationParameters>, IDisposable
        {
            protected ITile iTile;
            private string iTitle;
            private string iSubTitle;
            private string iImageUrl;
            private bool iIsBrowsable;

            private readonly IDisposable iWatcherTitle;
            private readonly IDisposable iWatcherSubTitle;

            private bool disposed;

            protected abstract void SetImageUrl();

            /// <summary>
            /// Browsable tiles get a BrowsableTileItem and all others are expected to be preset
            /// tiles. Resume is called on each new item before it is returned.
            /// </summary>
            internal static TileItem Create(ITile aTile)
            {
                if (aTile is IBrowsableTile)
                {
                    BrowsableTileItem browsableTile = new BrowsableTileItem(aTile as IBrowsableTile);
                    browsableTile.Resume();
                    return browsableTile;
                }
                else
                {
                    Do.Assert(aTile is IPresetTile);

                    PresetTileItem presetTile = new PresetTileItem(aTile as IPresetTile);
                    presetTile.Resume();
                    return presetTile;
                }

            }

            /// <summary>
            /// SetImageUrl is virtual and runs here, before the subclass constructor body, so
            /// overrides may read only base fields and default values at this point.
            /// </summary>
            public TileItem(ITile aTile)
            {
                Do.Assert(aTile != null);

                this.iTile = aTile;
                this.iWatcherTitle = aTile.Title.CreateWatcher(title => this.Title = title);
                this.iWatcherSubTitle = aTile.SubTitle.CreateWatcher(subtitle => this.SubTitle = subtitle);
            
                this.IsBrowsable = false;
                SetImageUrl();
            }

            public override bool IsRoot
            { 
                get
                { 
                    return false; 
                }
            }
            
            // Disposable

            public void Dispose() 
            {
                Dispose(true);
                GC.SuppressFinalize(this); 
            }

            /// <summary>
            /// Runs once; the title and subtitle watchers are released on the first call with
            /// disposing true.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing && !disposed)
                {
                    disposed = true;
                    this.iWatcherTitle.Dispose();
                    this.iWatcherSubTitle.Dispose();
                }
            }

            // Public accessors

            public ITile Tile
            {
                get
                {
                    return iTile;
                }
            }

            public string Title
            {
                get
                {
                    return iTitle;
                }
                private set
                {
                    iTitle = value;
                    this.RaisePropertyChanged(() => Title);
                }
            }

            public string SubTitle
            {
                get
                {
                    return iSubTitle;
                }
                private set
                {
                    iSubTitle = value;
                    this.RaisePropertyChanged(() => SubTitle);
                }
            }

            public string ImageUrl
            {
                get
                {
                    return iImageUrl;
                }
                protected set
                {
                    iImageUrl = value;
                    this.RaisePropertyChanged(() => ImageUrl);
                }
            }

            public bool IsBrowsable
            {
                get
                {
                    return this.iIsBrowsable;
                }
                protected set
                {
                    this.iIsBrowsable = value;
                    this.RaisePropertyChanged(() => IsBrowsable);
                }
            }

        }

    /// <summary>
    /// Drawer item for a browsable tile, adding selection and logout state kept in step with the
    /// tile by three watchers.
    /// </summary>
    public class BrowsableTileItem : TileItem
    {
        private readonly IDisposable iHasLogoutWatcher;
        private readonly IDisposable iLogoutEnabledWatcher;
        private readonly IDisposable iSelectedWatcher;

        private readonly IBrowsableTile iSelectableTile;
        private bool iSelected;
        private bool iLogoutEnabled;
        private bool iHasLogout;
        private bool disposed;

        public BrowsableTileItem(IBrowsableTile aTile)
            :base(aTile)
        {
            this.iSelectableTile = aTile;

            // Defaults are set before the watchers are created, so bindings start from false even
            // if a watcher has not reported yet.
            Selected = false;
            HasLogout = false;
            LogoutEnabled = false;
            IsBrowsable = true;

            iHasLogoutWatcher = aTile.HasLogout.CreateWatcher(enabled =>
                {
                    HasLogout = enabled;
                });
            iLogoutEnabledWatcher = aTile.LogoutEnabled.CreateWatcher(enabled =>
                {
                    LogoutEnabled = enabled;
                });

            iSelectedWatcher = aTile.Selected.CreateWatcher(selected =>
                {
                    Selected = selected;
                });
        }
        /// <summary>
        /// Setting the selection recomputes the image, since selected tiles use a different image
        /// name.
        /// </summary>
        public bool Selected
        {
            get
            {
                return this.iSelected;
            }
            protected set
            {
                this.iSelected = value;
                SetImageUrl();
                this.RaisePropertyChanged(() => Selected);
            }
        }

        /// <summary>
        /// HasLogout and LogoutEnabled each pair their getter and setter with one backing field, so
        /// each property returns what its own setter stored.
        /// </summary>
        public bool HasLogout
        {
            get
            {
                return this.iLogoutEnabled;
            }
            protected set
            {
                this.iLogoutEnabled = value;
                this.RaisePropertyChanged(() => HasLogout);
            }
        }

        public bool LogoutEnabled
        {
            get
            {
                return this.iHasLogout;
            }
            protected set
            {
                this.iHasLogout = value;
                this.RaisePropertyChanged(() => LogoutEnabled);
            }
        }


        /// <summary>
        /// Opens the settings view for this tile's service, passing KazooViewModel's navigation id
        /// along with the parameters.
        /// </summary>
        public ICommand CommandLogout
        {
            get
            {
                return new MvxCommand(() =>
                    {
                        this.ShowViewModel<StreamingServiceSettingsViewModel, StreamingServiceNavigationParameters>(
                            new StreamingServiceNavigationParameters
                            {
                                ServiceId = iSelectableTile.Id
                            },
                            KazooViewModel.kViewModelId);
                    });
            }
        }

        /// <summary>
        /// Picks an image name from the tile type, adding a "selected_" prefix when selected; for
        /// example a selected streaming service tile gives "selected_mediaapps". Unlisted types get
        /// "input".
        /// </summary>
        protected override void SetImageUrl()
        {
            string imageUrl = string.Empty;
            switch (iTile.Type)
            {
                case ETileType.EMyMusic:
                    imageUrl = "mymusic";
                    if (iSelected)
                    {
                        imageUrl = "selected_mymusic";
                    }
                    break;

                case ETileType.EStreamingService:
                    imageUrl = "mediaapps";
                    if (iSelected)
                    {
                        imageUrl = "selected_mediaapps";
                    }
                    break;

                case ETileType.EMyPlaylists:
                    imageUrl = "myplaylists";
                    if (iSelected)
                    {
                        imageUrl = "selected_myplaylists";
                    }
                    break;

                case ETileType.ERadio:
                    imageUrl = "radio";
                    if (iSelected)
                    {
                        imageUrl = "selected_radio";
                    }
                    break;

                case ETileType.EInputs:
                    imageUrl = "inputs";
                    if (iSelected)
                    {
                        imageUrl = "selected_inputs";
                    }
                    break;

                case ETileType.EPins:
                    imageUrl = "pins";
                    if (iSelected)
                    {
                        imageUrl = "selected_pins";
                    }
                    break;

                default:
                    imageUrl = "input";
                    break;
            }

            // ImageUrl is assigned only when the name changes, so toggling a property that leaves
            // the image the same raises no ImageUrl change.
            if (imageUrl != this.ImageUrl)
            {
                this.ImageUrl = imageUrl;
            }
        }

        /// <summary>
        /// The base watchers are released first, then this item's three watchers, once only.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;

                this.iHasLogoutWatcher.Dispose();
                this.iLogoutEnabledWatcher.Dispose();
                this.iSelectedWatcher.Dispose();
            }
        }
    }

        /// <summary>
        /// Drawer item for a preset tile. It relays the tile's property changes and exposes its pin
        /// command and playing state.
        /// </summary>
        public class PresetTileItem : TileItem, IPinnable
        {
            private bool iPlaying;

            public PresetTileItem(IPresetTile aTile)
                : base(aTile)
            {
                this.presetTile = aTile;

                // Playing is copied from the tile here; the handler below then re-raises every
                // property name the tile reports, so bindings on this item re-read those
                // properties.
                this.Playing = aTile.Playing;
                this.presetTile.PropertyChanged += PresetTile_PropertyChanged;
            }

            public bool Playing
            {
                get
                {
                    return this.iPlaying;
                }
                protected set
                {
                    this.iPlaying = value;
                    this.RaisePropertyChanged(() => this.Playing);
                    this.RaisePropertyChanged(() => this.ImageUrl);
                }
            }


            /// <summary>
            /// Forwards the name only; the value is read from this item's own property when
            /// bindings refresh.
            /// </summary>
            private void PresetTile_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                this.RaisePropertyChanged(e.PropertyName);
            }
            public bool ShowCommandPin
            {
                get
                {
                    return this.presetTile.ShowCommandPin;
                }
            }

            public IMvxCommand CommandPin
            {
                get
                {
                    return this.presetTile.CommandPin;
                }
            }

            /// <summary>
            /// Spotify presets use the media apps image and all other presets the generic input
            /// image; selection does not change the image.
            /// </summary>
            protected override void SetImageUrl()
            {

                if (iTile.Type == ETileType.ESpotify)
                {
                    this.ImageUrl = "mediaapps";
                }
                else
                {
                    this.ImageUrl = "input";
                }
            }

            /// <summary>
            /// Detaches from the tile's PropertyChanged event before the base releases the title
            /// and subtitle watchers, once only.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && !disposed)
                {
                    disposed = true;
                    this.presetTile.PropertyChanged -= PresetTile_PropertyChanged;
                }

                base.Dispose(disposing);
            }

            private readonly IPresetTile presetTile;
            private bool disposed;
        }
    }
}
