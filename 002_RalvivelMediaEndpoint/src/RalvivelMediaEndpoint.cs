/*
 * Presents a catalogue service as a media endpoint. The constructor makes one tag manager and one
 * browse-tree support, then builds the datum factory, favourites manager and playlist manager over
 * them and the client. Every session that CreateSession makes shares those same objects. Playlist
 * and favourites calls forward to their managers, and each change the favourites manager reports
 * is relayed as EventFavouritesChanged. Dispose ends that relay before disposing the two managers,
 * and leaves the client alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace Ralvivel.MediaEndpoint
{
    /// <summary>
    /// A catalogue service as a media endpoint. It builds the datum factory, favourites manager and
    /// playlist manager over the client once, and answers for them: the app finds the service's
    /// playlists and favourites through the endpoint (IMediaEndpointFavourites for the app's
    /// favourites manager). The client belongs to the streaming service that made the endpoint and
    /// outlives it.
    /// </summary>
    public class RalvivelMediaEndpoint : IProxyMediaEndpoint, IProxyMediaEndpointV1, IMediaEndpointPlaylists, IRalvivelFavouritesManager, IMediaEndpointFavourites
    {
        /// <summary>
        /// The app's thread: session callbacks and the toggle callback are scheduled onto it rather
        /// than run where the work finished.
        /// </summary>
        private readonly IWatchableThread thread;
        private readonly IRalvivelClient client;
        private readonly ITagManager tagManager;
        private readonly RalvivelMediaDatumFactory datumFactory;
        private readonly RalvivelFavouritesManager favouritesManager;
        private readonly RalvivelPlaylistManager playlistManager;
        private readonly IDisposable favouritesWatcher;

        public RalvivelMediaEndpoint(ILog log, string serviceId, string serviceName, IWatchableThread thread, IRalvivelClient client, ERalvivelEndpointOptions options)
        {
            this.Id = serviceId;
            this.Name = serviceName;
            this.thread = thread;
            this.client = client;
            // One tag manager serves the whole endpoint, and sessions tell tags apart by reference
            // (aTag == tagManager.Browse.Link). The datum factory, the managers and every session
            // therefore work against this one instance.
            this.tagManager = new TagManager();

            // Built once and given to both the datum factory and the favourites manager, keyed by
            // the service id.
            var browseTreeSupport = new BrowseTreeSupport(serviceId, this.tagManager);
            // The factory gets only a yes or no: true when the options include the
            // DisableContainerPins bit, whatever other bits are set.
            this.datumFactory = new RalvivelMediaDatumFactory(this.tagManager, client.DeviceId, browseTreeSupport,
                                                             options.HasFlag(ERalvivelEndpointOptions.DisableContainerPins));
            this.favouritesManager = new RalvivelFavouritesManager(log, this.tagManager, client, browseTreeSupport);
            this.playlistManager = new RalvivelPlaylistManager(serviceId, client, this.tagManager);
            // Kept so Dispose can end it. Each notification, whatever tags it carries, raises
            // EventFavouritesChanged with this endpoint as sender, and nothing happens while no
            // handler is attached.
            this.favouritesWatcher = this.favouritesManager.WhenFavouritesChange.Subscribe(_ => this.EventFavouritesChanged?.Invoke(this, EventArgs.Empty));
        }

        public string Id { get; }

        public string Name { get; }

        public string ManufacturerName => this.Name;

        public IEnumerable<string> Attributes => new[] { "Browse", "List", "Search" };

        /// <summary>
        /// Each call builds a new session over the shared tag manager, client and datum factory.
        /// The callback is handed to the thread rather than called here.
        /// </summary>
        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            var session = new RalvivelMediaEndpointSession(this.tagManager, this.thread, this.client, this.datumFactory);
            this.thread.Schedule(() => aCallback(session));
        }

        /// <summary>
        /// The service has no tabs: its root is listed as one page.
        /// </summary>
        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            // Unlike CreateSession, the callback runs at once on the calling thread, with an empty
            // sequence.
            aCallback(Enumerable.Empty<string>());
        }

        #region Playlists

        public string ServiceId => this.Id;

        /// <summary>
        /// Each playlist member passes its arguments straight to the playlist manager and returns
        /// its task unchanged.
        /// </summary>
        public Task<IReadOnlyList<IMediaDatum>> GetAvailablePlaylists(IMediaMetadata itemToAdd, CancellationToken cancellationToken) => this.playlistManager.GetAvailablePlaylists(itemToAdd, cancellationToken);

        public Task<IPlaylistCreateResponse> CreatePlaylist(IMediaMetadata creationInformation) => this.playlistManager.CreatePlaylist(creationInformation);

        public Task<IPlaylistCreateResponse> CreatePlaylist(IMediaMetadata creationInformation, IReadOnlyList<IMediaMetadata> itemsToAdd) => this.playlistManager.CreatePlaylist(creationInformation, itemsToAdd);

        public Task<bool> DeletePlaylist(IMediaDatum playlist) => this.playlistManager.DeletePlaylist(playlist);

        public Task<IPlaylistAddResponse> AddItemsToPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToAdd) => this.playlistManager.AddItemsToPlaylist(playlist, itemsToAdd);

        public Task<IPlaylistAddResponse> AddItemsToPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToAdd, int afterIndex) => this.playlistManager.AddItemsToPlaylist(playlist, itemsToAdd, afterIndex);

        public Task<IPlaylistRemoveResponse> RemoveItemsFromPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToRemove) => this.playlistManager.RemoveItemsFromPlaylist(playlist, itemsToRemove);

        public Task<IPlaylistClearResponse> ClearPlaylist(IMediaDatum playlist) => this.playlistManager.ClearPlaylist(playlist);

        public Task<IPlaylistModifyResponse> ModifyPlaylistMetadata(IMediaDatum playlist, IMediaMetadata modificationInformation) => this.playlistManager.ModifyPlaylistMetadata(playlist, modificationInformation);

        public Task<IPlaylistMoveResponse> MovePlaylistItems(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToMove, int afterIndex) => this.playlistManager.MovePlaylistItems(playlist, itemsToMove, afterIndex);

        #endregion

        #region Favourites

        /// <summary>
        /// The favourites manager's own observable, so subscribers here and the internal watcher
        /// see the same notifications.
        /// </summary>
        public IObservable<IEnumerable<ITag>> WhenFavouritesChange => this.favouritesManager.WhenFavouritesChange;

        public bool CanFavourite(IMediaDatum datum) => this.favouritesManager.CanFavourite(datum);

        public bool IsFavourited(IMediaDatum datum) => this.favouritesManager.IsFavourited(datum);

        public Task ToggleFavourited(IMediaDatum datum, bool shouldFavourite) => this.favouritesManager.ToggleFavourited(datum, shouldFavourite);

        public event EventHandler EventFavouritesChanged;

        /// <summary>
        /// The app's favourites manager toggles through here; the callback runs on the app's thread
        /// once the catalogue has answered.
        /// </summary>
        public void ToggleFavourited(IMediaDatum datum, bool shouldFavourite, Action callback)
        {
            // ContinueWith is given no options, so the callback is scheduled whether the toggle
            // succeeded, faulted or was cancelled. The callback receives nothing, so the caller
            // learns only that the toggle ended.
            this.favouritesManager.ToggleFavourited(datum, shouldFavourite).ContinueWith(t => this.thread.Schedule(callback));
        }

        #endregion

        /// <summary>
        /// The watcher is disposed first, so changes stop being relayed before the manager that
        /// reports them is disposed; the client is not disposed here.
        /// </summary>
        public void Dispose()
        {
            this.favouritesWatcher.Dispose();
            this.favouritesManager.Dispose();
            this.playlistManager.Dispose();
        }
    }
}
