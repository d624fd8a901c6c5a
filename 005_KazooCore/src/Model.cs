/*
 * Builds and owns the app's core object graph and exposes it through IModel. The graph covers the
 * house and rooms, media and media endpoints, streaming services, tiles, search, playlists,
 * registration, newsfeed, pins and navigation state. The constructor wires these in dependency
 * order, because several constructors read properties of this Model backed by fields set earlier;
 * Dispose tears them down largely in reverse. Streaming services reach the shared endpoint and
 * favourites managers through add and remove callbacks. Feed overrides are watched, so the
 * newsfeed and registration endpoints follow configuration changes. A static extension maps
 * service ids and display names to the matching streaming service.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using Kazoo.Core.Common.Notifications;
using Kazoo.Core.Controllers;
using Kazoo.Core.Models;
using Kazoo.Core.Models.Newsfeed;
using Kazoo.Core.Pins;
using quariNia;
using peldevioNewsfeed;
using telreRen;
using peldevioRegistration;
using peldevioSettings;
using peldevioTicketing;
using MvvmCross.Platform;
using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Os.Support;
using CyreTro.Xen;

namespace Kazoo.Core
{
	public class Model : IModel
	{
		private readonly ohLog.ILog iAppLog;

	    private readonly ModelStandardTiles iTiles;
		private readonly StandardHouse iHouse;
		private readonly StandardMedia iMedia;
		/// <summary>
		/// Not readonly because the Media property has a setter. Dispose disposes whichever
		/// instance is current at that time.
		/// </summary>
		private IModelStandardMedia iModelMedia;
		private readonly ModelRooms iModelRooms;
		private readonly Action iRefresh;
		private readonly Registration iRegistration;
		private readonly MediaEndpointManager iMediaEndpointManager;
		private readonly StreamingService.MediaEndpointFavouritesManager iFavouritesManager;
		private readonly PlaylistManager iPlaylistManager;
		private readonly ITicketFactory iTicketFactory;
		private readonly IModelAutoUpdate iAutoUpdate;
		private readonly PlaylistWriterManager iPlaylistWriterManager;
		private readonly IDisposable iRegistrationDateWatcher;
		private readonly IHttpClientFactory httpClientFactory;
		private readonly StreamingServiceManager streamingServiceManager;
		private readonly IRegistrationEndpoint iRegistrationEndpoint;
		private readonly ModelSearch iSearch;
		private readonly NavigationController iNavigationController;
		private readonly IDisposable iViewStateSubscription;
        private readonly ModelNewsfeed iModelNewsfeed;
        private readonly NewsfeedTargets iNewsfeedTargets;
        private readonly ModelFeedOverrides feedOverrides;
        private readonly IDisposable feedOverridesWatcher;
		/// <summary>
		/// Holds the current newsfeed endpoint, which is replaced each time the feed overrides
		/// change.
		/// </summary>
		private readonly Watchable<INewsfeedEndpoint> newsfeedEndpoint;
	    private readonly ModelJalleNex modelJalleNex;
	    private readonly PinsManager pinsManager;
	    private readonly Topology1 jalleNexProductsSource;
	    private readonly ITagManager tagManager;
	    private readonly IWatchableThread watchableThread;
	    private readonly ISupport support;
	    private AppSettings iSettings;


		public Model(IWatchableThread watchableThread, ITopologyNetwork topologyNetwork, IFolderWatcherManager folderWatcherManager, IWatchableUnordered<ITopologyRoom> topologyRooms,
		    ISupport support,
		    IHttpClientFactory httpClientFactory, string aName, Version aVersion, IFileSystem aFileSystem, ISystemInfo aSystemInfo, Logger aLog, AppSettings aSettings, Action aRefresh,
		    ModelFeedOverrides feedOverrides)
		{
		    this.watchableThread = watchableThread;
		    this.tagManager = topologyNetwork.TagManager;
		    this.support = support;
			iAppLog = aLog.AppLog;
			iSettings = aSettings;
			iRefresh = aRefresh;
		    this.httpClientFactory = httpClientFactory;
		    this.feedOverrides = feedOverrides;

			// Resolved from the MvvmCross container, so ITicketFactory must be registered before
			// the Model is built. The same holds for ILocalisedTextProvider, IAssemblyInfo and
			// IModelAutoUpdate below.
			iTicketFactory = Mvx.Resolve<ITicketFactory>();

			ViewStateStorage viewStateStorage = new ViewStateStorage(iAppLog, aFileSystem);
			// Navigation starts from the view state loaded from storage.
			iNavigationController = new NavigationController(viewStateStorage.Load(), iAppLog, watchableThread, iSettings);
			// Throttle saves a view state only after no newer one has arrived for one second, so a
			// burst of navigation changes ends in a single save of the last state.
			iViewStateSubscription = iNavigationController.ViewState.Throttle(TimeSpan.FromMilliseconds(1000)).Subscribe(viewStateStorage.Save);


			// Sets the shared UnavailableMediaDatum instance before any of the models below are
			// built.
			UnavailableMediaDatum.Instance = new UnavailableMediaDatum(topologyNetwork.TagManager);
			iMediaEndpointManager = new MediaEndpointManager(watchableThread);
			iFavouritesManager = new StreamingService.MediaEndpointFavouritesManager();
			// The playlists folder is Data/vendor.example.kazoo/Playlists, joined by the file
			// system's Combine.
			string playlistsFolder = aFileSystem.Combine("Data", "vendor.example.kazoo", "Playlists");
			iPlaylistManager = new PlaylistManager(watchableThread, topologyNetwork.TagManager, folderWatcherManager, aFileSystem, playlistsFolder, iAppLog);

			iHouse = new StandardHouse(topologyNetwork, topologyRooms, iAppLog);

		    if (Mvx.CanResolve<IRegistrationEndpoint>())
		    {
		        iRegistrationEndpoint = Mvx.Resolve<IRegistrationEndpoint>();
		    }
		    else
		    {
		        iRegistrationEndpoint = new RegistrationEndpointPeldevio(aName, $"{aVersion.Major}.{aVersion.Minor}.{aVersion.Build}", aSystemInfo.Platform.ToString(),
		            feedOverrides.FeedOverrides.Value.RegistrationServiceEndpoint,
		            feedOverrides.FeedOverrides.Value.RegistrationServiceRegisterEndpoint,
		            Log);
		    }
			// Starts from the next contact date stored in settings.
			iRegistration = new Registration(iHouse, iRegistrationEndpoint, iSettings.NextRegistrationContactDate, false,
				iSettings.InstallId, iAppLog);
			// Writes each new NextContact value back into settings, so the next construction
			// starts from it.
			iRegistrationDateWatcher = iRegistration.NextContact.CreateWatcher(v => iSettings.NextRegistrationContactDate = v);
			iMedia = new StandardMedia(topologyNetwork, iAppLog);
			// Needs the endpoint manager, which is why that manager is created earlier.
			iModelMedia = new ModelStandardMedia(topologyNetwork, iSettings, iMediaEndpointManager, iMedia);
			iModelRooms = new ModelRooms(topologyNetwork, iHouse, iAppLog, iSettings);

			var uiLocalisedText = Mvx.Resolve<ILocalisedTextProvider>();
			StreamingService.StreamingServiceCredentials credentials = new StreamingService.StreamingServiceCredentials(topologyNetwork, new StreamingServiceSettingsWrapper(iSettings));

			// Handed to the streaming services. Registration is scheduled onto the watchable
			// thread, and the endpoint joins favourites before it is published under its id.
			Action<string, IProxyMediaEndpoint> AddMediaEndpoint = (id, mep) =>
			{
				WatchableThread.Schedule(() =>
				{
					iFavouritesManager.Register(mep);
					iMediaEndpointManager.Register(id, mep);
				});
			};
			// Unlike the add callback, this asserts it is already on the watchable thread and runs
			// at once. Favourites are unregistered only if present, and the endpoint slot is
			// emptied rather than removed.
			Action<string, IProxyMediaEndpoint> RemoveMediaEndpoint = (id, mep) =>
			{
				WatchableThread.Assert();
				if (iFavouritesManager.IsRegistered(mep))
				{
					iFavouritesManager.UnRegister(mep);
				}
				iMediaEndpointManager.UnRegister(id);
			};
			Version assemblyVersion = Mvx.Resolve<IAssemblyInfo>().Version;

            // Device description given to the streaming service manager. It is built from the
            // install id, a product name, the same Major.Minor.Build version form and the UI
            // language.
            var deviceDescription = new Ralvivel.RalvivelDeviceDescription(this.Settings.InstallId, "Peldevio Kazoo",
                    string.Format("{0}.{1}.{2}", assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build),
                    new[] { uiLocalisedText.Language });
			// Must come before the tiles, because the service properties passed to them read from
			// this manager. Room returns the room watchable of iModelRooms, created above.
			streamingServiceManager = new StreamingServiceManager(iAppLog, topologyNetwork, uiLocalisedText, httpClientFactory, this.Settings.VerboseLogging, Room, AddMediaEndpoint, RemoveMediaEndpoint, credentials, this.Settings.SecureSettings, deviceDescription);
			
			pinsManager = new PinsManager(topologyNetwork, iAppLog, iModelRooms.Room);

			// The service arguments are this Model's properties, each read once here from
			// streamingServiceManager.
			iTiles = new ModelStandardTiles(topologyNetwork, Tidal, Qobuz, TuneIn, CalmRadio,
                Deezer, RalvivelRadio,
                iHouse, iPlaylistManager, iModelMedia, iModelRooms.Room,
				topologyNetwork.TagManager, iSettings, iAppLog, pinsManager);
			
			iSearch = new ModelSearch(watchableThread, iTiles);

		    iAutoUpdate = Mvx.Resolve<IModelAutoUpdate>();

			// The playlist endpoint is registered directly and at once, not through
			// AddMediaEndpoint. So it is neither scheduled nor added to favourites.
			iMediaEndpointManager.Register(Kazoo.Core.MediaEndpointManager.kPlaylists, iPlaylistManager.MediaEndpoint);
			iPlaylistWriterManager = new PlaylistWriterManager(topologyNetwork, topologyNetwork.TagManager, iAppLog);

            iNewsfeedTargets = new NewsfeedTargets(topologyNetwork, iHouse, aSystemInfo, iAppLog);
            // Wrapped in a watchable so ModelNewsfeed follows endpoint changes made by the
            // feed-overrides watcher below.
            newsfeedEndpoint = new Watchable<INewsfeedEndpoint>(topologyNetwork, "NewsfeedEndpoint",
                new NewsfeedEndpoint(feedOverrides.FeedOverrides.Value.NewsfeedEndpoint, httpClientFactory));
            iModelNewsfeed = new ModelNewsfeed(topologyNetwork, iNewsfeedTargets, newsfeedEndpoint, new NewsfeedStorage(iSettings), TimeSpan.FromDays(1), TimeSpan.FromSeconds(30), iAppLog);
			// For each feed-overrides value, replaces the newsfeed endpoint. It updates the
			// registration URLs only when the registration endpoint is a
			// RegistrationEndpointPeldevio; any other implementation is left as is.
			feedOverridesWatcher = feedOverrides.FeedOverrides.CreateWatcher(feed =>
			{
				this.newsfeedEndpoint.Update(new NewsfeedEndpoint(feed.NewsfeedEndpoint, httpClientFactory));
				(this.iRegistrationEndpoint as RegistrationEndpointPeldevio)?.SetEndpoints(feed.RegistrationServiceEndpoint,
					feed.RegistrationServiceRegisterEndpoint);
			});

			jalleNexProductsSource = new Topology1(topologyNetwork, iAppLog);
            modelJalleNex = new ModelJalleNex(topologyNetwork, httpClientFactory, jalleNexProductsSource.Products,
                feedOverrides.FeedOverrides, iAppLog);
		}

		/// <summary>
		/// Dependents are disposed before what they use: the tiles before the playlist manager, the
		/// streaming services before the endpoint manager, and the rooms before the house, which
		/// goes last.
		/// </summary>
		public void Dispose()
		{
		    pinsManager.Dispose();
            modelJalleNex.Dispose();
            jalleNexProductsSource.Dispose();
            feedOverridesWatcher.Dispose();
            iModelNewsfeed.Dispose();
            newsfeedEndpoint.Dispose();
            iNewsfeedTargets.Dispose();
            iViewStateSubscription.Dispose();
			iNavigationController.Dispose();
			iRegistrationDateWatcher.Dispose();
            iSearch.Dispose();
			iTiles.Dispose();
			iPlaylistManager.Dispose();
			iRegistration.Dispose();
            iModelMedia.Dispose();
            iMedia.Dispose();
			streamingServiceManager.Dispose();
			iMediaEndpointManager.Dispose();
			iPlaylistWriterManager.Dispose();
			iFavouritesManager.Dispose();
			iModelRooms.Dispose();
			iHouse.Dispose();
		}

		public IWatchable<IEnumerable<ISubnet>> Subnets
		{
			get { return support.MediaNetwork.Subnets; }
		}

        public IStandardTiles Tiles
        {
            get { return this.iTiles; }
        }

		public IWatchable<IModelRoom> Room
		{
			get { return iModelRooms.Room; }
		}

		public IStandardHouse House
		{
			get { return iHouse; }
		}

		public IStandardMedia StandardMedia
		{
			get { return iMedia; }
		}

		/// <summary>
		/// Replacing the media model does not change the instance already handed to
		/// ModelStandardTiles.
		/// </summary>
		public IModelStandardMedia Media
		{
			get { return iModelMedia; }
		    set { iModelMedia = value; }
		}

		public IMediaEndpointManager MediaEndpointManager
		{
			get { return iMediaEndpointManager; }
		}

		public StreamingService.IMediaEndpointFavouritesManager FavouritesManager
		{
			get { return iFavouritesManager; }
		}

		public IPlaylistManager PlaylistManager
		{
			get { return iPlaylistManager; }
		}

		public IRegistrationEndpoint RegistrationEndpoint
		{
			get { return iRegistrationEndpoint; }
		}

		public StreamingService.IStreamingService Tidal
		{
			get { return streamingServiceManager.Tidal; }
		}

		public StreamingService.IStreamingService Qobuz
		{
			get { return streamingServiceManager.Qobuz; }
		}

		public StreamingService.IStreamingService TuneIn
		{
			get { return streamingServiceManager.TuneIn; }
		}

		public StreamingService.IStreamingService CalmRadio
		{
			get { return streamingServiceManager.CalmRadio; }
		}

        public StreamingService.IStreamingService Deezer
        {
			get { return streamingServiceManager.Deezer; }
		}

        public StreamingService.IStreamingService RalvivelRadio
        {
			get { return streamingServiceManager.RalvivelRadio; }
		}

		public ITagManager TagManager
		{
            get { return tagManager; }
		}

		public ohLog.ILog Log
		{
		    get { return iAppLog; }
		}

		public IWatchableThread WatchableThread
		{
		    get { return watchableThread; }
		}

		public IRegistration Registration
		{
			get { return iRegistration; }
		}

        public IModelNewsfeed Newsfeed
        {
            get { return iModelNewsfeed; }
        }

		public IPlaylistWriterManager PlaylistWriterManager
		{
			get { return iPlaylistWriterManager; }
		}

		public IModelSearch Search => iSearch;

		public AppSettings Settings
		{
			get { return iSettings; }
		}

		public void Track(string aId, IDictionary<string, string> aData)
		{
			support.Track(aId, aData);
		}

		public void Track(string aId, string aKey, string aValue)
		{
			support.Track(aId, aKey, aValue);
		}

		public void Report(Exception aException, Dictionary<string, string> aData)
		{
			support.Report(aException, aData);
		}

		/// <summary>
		/// Runs the refresh action supplied when the Model was created.
		/// </summary>
		public void Refresh()
		{
			iRefresh();
		}

		public ITicketFactory TicketFactory
		{
			get { return iTicketFactory; }
		}

		public IModelAutoUpdate AutoUpdate
		{
			get { return iAutoUpdate; }
		}

		public INavigationController NavigationController => iNavigationController;

	    public IWatchable<IFeedOverrides> FeedOverrides => feedOverrides.FeedOverrides;

	    public IModelJalleNex JalleNex => modelJalleNex;

	    public IPinsManager PinsManager => this.pinsManager;
	}

    public static class ModelExtensions
    {
        /// <summary>
        /// Matching is exact and case-sensitive. Most services accept a short id, a domain-style id
        /// and a display name, e.g. "tunein", "tunein.com" or "TuneIn"; "TUNEIN" falls to the
        /// default and throws.
        /// </summary>
        public static StreamingService.IStreamingService GetStreamingServiceFor(this IModel model, string serviceId)
        {
            switch (serviceId)
            {
                case "tidal":
                case "tidalhifi.com":
                case "TIDAL":
                    return model.Tidal;

                case "qobuz":
                case "qobuz.com":
                case "Qobuz":
                    return model.Qobuz;

                case "tunein":
                case "tunein.com":
                case "TuneIn":
                    return model.TuneIn;

                case "calmradio":
                case "calmradio.com":
                case "CalmRadio":
                    return model.CalmRadio;

                // Deezer and RalvivelRadio accept two names each. Their first names equal the
                // constants kDeezer and kRalvivelRadio.
                case "deezer.com":
                case "Deezer":
                    return model.Deezer;

                case "ralvivel.radio":
                case "ralvivel Radio":
                    return model.RalvivelRadio;

                // Any other id, null included, throws a plain Exception.
                default:
                    throw new Exception("Service not found.");
            }
        }
    }
} // namespace Kazoo.Core
