/*
 * Wraps a REST session in typed, task-returning calls for catalogue lookups, searches, browse
 * roots, user playlists and favourites. Each call builds a request and sends it through
 * ExecuteRequest. That method links the caller's token with a client-wide token, and a
 * continuation then maps the response data onto an interface type. List-valued calls go through
 * GetSnapshot, which fetches a first page of 50 and returns a snapshot. The snapshot's read
 * delegate serves other ranges through Read, in chunks of at most 50. Dispose cancels the
 * client-wide token that every request's linked token depends on, then disposes the session the
 * client was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Tidal
{
    /// <summary>
    /// Methods that check authentication behave differently by kind. The non-async ones throw
    /// UnauthenticatedSessionException straight from the call, before any task exists. The async
    /// ones (CreateUserPlaylist, DeleteUserPlaylist, AddPlaylistTracks, RemovePlaylistTracks) put
    /// that exception into the returned task instead.
    /// </summary>
    public class TidalClient : IDisposable
    {
        /// <summary>
        /// Dispose disposes this session, so the caller should not keep using it after disposing
        /// the client.
        /// </summary>
        private readonly TidalSession iTidalSession;
        /// <summary>
        /// Built once from the options' base URI. It supplies the browse, artist-album,
        /// album-track, playlist-track and favourites requests that are not written inline here.
        /// </summary>
        private readonly TidalRequestFactory requestFactory;
        /// <summary>
        /// Every request token is linked to this source in CreateLinkedSourceForRequest. Dispose
        /// cancels it and then disposes it, in that order.
        /// </summary>
        private readonly CancellationTokenSource iCancellationTokenSource;
        private readonly TidalSessionOptions iOptions;

        public const string kTidalCodec = "tidalhifi.com";

        /// <summary>
        /// This is the largest page asked for in one HTTP call. Read splits any range into chunks
        /// of this size. GetSnapshot's first-page shortcut applies only when the requested count
        /// fits within it.
        /// </summary>
        private const uint kMaxFetchSize = 50;

        /// <summary>
        /// This field is static and so shared by every client instance. Each constructor overwrites
        /// it with its own options' value, and the static GetArtworkUri uses whichever value was
        /// written last.
        /// </summary>
        private static string ImageResourcesBaseUri = TidalSessionOptions.kImageResourcesBaseUri;
        
        
        public TidalClient(TidalSession aTidalSession, TidalSessionOptions aOptions)
        {
            iTidalSession = aTidalSession;
            iOptions = aOptions;

            if (ImageResourcesBaseUri != aOptions.ImageResourcesBaseUri)
                ImageResourcesBaseUri = aOptions.ImageResourcesBaseUri;

            requestFactory = new TidalRequestFactory(aOptions.BaseUri);
            iCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Reading this after Dispose throws ObjectDisposedException, because the underlying source
        /// has been disposed. CreateLinkedSourceForRequest avoids that by checking
        /// IsCancellationRequested before touching Token.
        /// </summary>
        internal CancellationToken CancellationToken { get { return iCancellationTokenSource.Token; } }

        /// <summary>
        /// Forwarded from the session on every read; nothing is cached here.
        /// </summary>
        public bool IsAuthenticated { get { return iTidalSession.IsAuthenticated; } }

        /// <summary>
        /// Turns every hyphen in the id into a path separator and appends the size as the file
        /// name. For example, id "ab-cd-ef" at 320 by 320 gives
        /// "&lt;base&gt;/ab/cd/ef/320x320.jpg". A null id yields an empty string instead of an
        /// exception.
        /// </summary>
        internal static string GetArtworkUri(string aUnescapedId, uint aWidth, uint aHeight)
        {
            if (aUnescapedId == null)
                return String.Empty;

            return String.Format("{0}/{1}/{2}x{3}.jpg", ImageResourcesBaseUri, aUnescapedId.Replace("-", "/"), aWidth, aHeight);
        }

        public Task<Subscription> GetSubscription(CancellationToken cancellationToken)
        {
            // This throws directly from the call, because the method is not async and the check
            // runs before the request task is created.
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            var request = RestRequest.Get()
                .WithUrl("users/{userId}/subscription")
                .AddUrlSegment("userId", UserId);

            // Result is read only after the request task has finished. If the request faulted,
            // reading Result rethrows its AggregateException, and the returned task faults with
            // it.
            return ExecuteRequest<Subscription>(request, cancellationToken)
                .ContinueWith(
                    aTask => aTask.Result.Data,
                    cancellationToken,
                    TaskContinuationOptions.NotOnCanceled, // will return default(Subscription) in the case of cancellation
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Browse roots come back as a plain List&lt;BrowseRoot&gt;, not a paged fragment. That is
        /// why GetListSnapshot is used, with no limit or offset added.
        /// </summary>
        public Task<ISnapshot<IBrowseRoot>> GetBrowseRoots(string type, CancellationToken cancellationToken)
        {
            return GetListSnapshot<BrowseRoot, IBrowseRoot>(
                () =>
                    RestRequest.Get()
                        .WithUrl("{root}/")
                        .AddUrlSegment("root", type),
                aBrowseRoot =>
                {
                    // Stamps the requested root type on each entry. The IBrowseRoot overloads of
                    // BrowsePlaylists, BrowseArtists, BrowseAlbums and BrowseTracks later rebuild
                    // their request from this RootType together with Path.
                    aBrowseRoot.RootType = type;
                    return aBrowseRoot;
                },
                cancellationToken);
        }

        /// <summary>
        /// Reading this on an unauthenticated session throws. Every overload that fills in UserId
        /// therefore fails at call time, before any request is built.
        /// </summary>
        public string UserId
        {
            get
            {
                if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();
                return iTidalSession.UserId;
            }
        }

        public Task<ISnapshot<IPlaylist>> BrowsePlaylists(IBrowseRoot browseRoot, CancellationToken cancellationToken)
        {
            return BrowsePlaylists(browseRoot, null, cancellationToken);
        }

        /// <summary>
        /// RootType and Path are read from browseRoot here, so a null browseRoot throws
        /// NullReferenceException before any request is made.
        /// </summary>
        public Task<ISnapshot<IPlaylist>> BrowsePlaylists(IBrowseRoot browseRoot, ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            return BrowsePlaylists(browseRoot.RootType, browseRoot.Path, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> BrowsePlaylists(string rootType, string path, CancellationToken cancellationToken)
        {
            return BrowsePlaylists(rootType, path, null, cancellationToken);
        }

        /// <summary>
        /// The factory builds the base request; GetSnapshot then adds limit and offset, so browse
        /// results are paged 50 at a time.
        /// </summary>
        public Task<ISnapshot<IPlaylist>> BrowsePlaylists(string rootType, string path, ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Playlist, IPlaylist>(
                () => requestFactory.GetBrowseRootPlaylists(rootType, path),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> BrowseArtists(IBrowseRoot browseRoot, CancellationToken cancellationToken)
        {
            // Passes both fields of the browse root through with no existing snapshot.
            return BrowseArtists(browseRoot.RootType, browseRoot.Path, null, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> BrowseArtists(IBrowseRoot browseRoot, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return BrowseArtists(browseRoot.RootType, browseRoot.Path, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> BrowseArtists(string rootType, string path, CancellationToken cancellationToken)
        {
            return BrowseArtists(rootType, path, null, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> BrowseArtists(string rootType, string path, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            // Same paging path as BrowsePlaylists, with artist items cast straight to IArtist.
            return GetSnapshot<Artist, IArtist>(
                () => requestFactory.GetBrowseRootArtists(rootType, path),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> BrowseAlbums(IBrowseRoot browseRoot, CancellationToken cancellationToken)
        {
            return BrowseAlbums(browseRoot, null, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> BrowseAlbums(IBrowseRoot browseRoot, ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            return BrowseAlbums(browseRoot.RootType, browseRoot.Path, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> BrowseAlbums(string rootType, string path, CancellationToken cancellationToken)
        {
            return BrowseAlbums(rootType, path, null, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> BrowseAlbums(string rootType, string path, ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Album, IAlbum>(
                () => requestFactory.GetBrowseRootAlbums(rootType, path),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> BrowseTracks(IBrowseRoot browseRoot, CancellationToken cancellationToken)
        {
            return BrowseTracks(browseRoot, null, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> BrowseTracks(IBrowseRoot browseRoot, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return BrowseTracks(browseRoot.RootType, browseRoot.Path, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> BrowseTracks(string rootType, string path, CancellationToken cancellationToken)
        {
            return BrowseTracks(rootType, path, null, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> BrowseTracks(string rootType, string path, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Track, ITrack>(
                () => requestFactory.GetBrowseRootTracks(rootType, path),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> GetUserPlaylists(CancellationToken cancellationToken)
        {
            return GetUserPlaylists(null, cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> GetUserPlaylists(ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            // UserId is evaluated while building the arguments, so an unauthenticated session
            // throws here before the three-argument overload runs its own check.
            return GetUserPlaylists(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// userId goes into the URL as given. It is not compared with the session's own UserId;
        /// only the session's authentication is checked.
        /// </summary>
        public Task<ISnapshot<IPlaylist>> GetUserPlaylists(string userId, ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Playlist, IPlaylist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("users/{id}/playlists")
                        .AddUrlSegment("id", userId),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Because the method is async, both the authentication exception and any request fault
        /// reach the caller through the returned task.
        /// </summary>
        public async Task<IPlaylist> CreateUserPlaylist(string title, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            var request = RestRequest.Post()
                .WithUrl("users/{id}/playlists")
                .AddUrlSegment("id", UserId)
                .AddToRequestBody("title", title);
            // ConfigureAwait(false) lets the rest of the method run on any thread instead of
            // resuming on the caller's context. The created playlist is taken from the response
            // Data.
            return (await ExecuteRequest<Playlist>(request, cancellationToken).ConfigureAwait(false)).Data;
        }

        public Task<bool> DeleteUserPlaylist(IPlaylist playlist, CancellationToken cancellationToken)
        {
            // A null playlist passes a null uuid, which then reaches the empty-id check in the
            // string overload.
            return DeleteUserPlaylist(playlist?.Uuid, cancellationToken);
        }

        public async Task<bool> DeleteUserPlaylist(string uuid, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();
            // This check runs after the authentication test, so an unauthenticated session is
            // reported first.
            Do.Assert(!String.IsNullOrEmpty(uuid), "Playlist ID is empty");

            var request = RestRequest.Delete()
                .WithUrl("playlists/{id}")
                .AddUrlSegment("id", uuid);
            // The result is the response's WasSuccess flag; no response body is read.
            return (await ExecuteRequest(request, cancellationToken).ConfigureAwait(false)).WasSuccess;
        }

        /// <summary>
        /// Add <paramref name="tracks" /> to <paramref name="playlist" />
        /// </summary>
        public async Task<bool> AddPlaylistTracks(IPlaylist playlist, IReadOnlyList<ITrack> tracks, CancellationToken cancellationToken)
        {
            // Argument checks come before the authentication test here, which is the reverse of
            // DeleteUserPlaylist's order.
            Do.Assert(playlist?.Uuid != null, "NULL playlist or playlist ID");
            Do.Assert(tracks != null && tracks.Count > 0, "No tracks to add");

            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();
            
            // A single id is sent as is; several are joined with commas in list order. Tracks with
            // ids 12, 34 and 56 send "12,34,56".
            var trackIds = tracks.Count == 1 ? tracks[0].Id.ToString() : String.Join(",", tracks.Select(x => x.Id));

            var request = RestRequest.Post()
                .WithUrl("playlists/{uuid}/items")
                .AddUrlSegment("uuid", playlist.Uuid)
                .AddToRequestBody("trackIds", trackIds)
                .AddToRequestBody("onArtifactNotFound", "FAIL");

            return (await ExecuteRequest(request, cancellationToken).ConfigureAwait(false)).WasSuccess;
        }


        /// <summary>
        /// Removes count consecutive entries from startingIndex onward. The range is checked
        /// against the NumberOfTracks held by the caller's playlist object, not a value fetched
        /// again from the server.
        /// </summary>
        public async Task<bool> RemovePlaylistTracks(IPlaylist playlist, uint startingIndex, uint count, CancellationToken cancellationToken)
        {
            Do.Assert(playlist?.Uuid != null, "NULL playlist or playlist ID");
            Do.Assert(startingIndex <= (playlist?.NumberOfTracks ?? 0), "Starting index too high");
            // Both bounds use the cached track count, or 0 when playlist is null. For a 10-track
            // playlist, start 8 with count 2 passes (10 <= 10), while count 3 fails (11 > 10).
            Do.Assert(startingIndex + count <= (playlist?.NumberOfTracks ?? 0), "Count too large");

            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            // Start and count share one path segment, separated by a comma. Start 3 and count 2 on
            // playlist P give "playlists/P/items/3,2".
            var request = RestRequest.Delete()
                .WithUrl("playlists/{uuid}/items/{start},{count}")
                .AddUrlSegment("uuid", playlist.Uuid)
                .AddUrlSegment("start", startingIndex)
                .AddUrlSegment("count", count);
            return (await ExecuteRequest(request, cancellationToken).ConfigureAwait(false)).WasSuccess;
        }

        /// <summary>
        /// Unlike the user-scoped calls, this has no authentication check; the request is sent
        /// whatever the session state.
        /// </summary>
        public Task<IPlaylist> GetPlaylist(string uuId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Get()
                .WithUrl("playlists/{uuid}")
                .AddUrlSegment("uuid", uuId);

            // ExecuteSynchronously runs the cheap cast on the thread that completes the request,
            // avoiding a second scheduling hop.
            return
                ExecuteRequest<Playlist>(request, cancellationToken)
                    .ContinueWith(
                        t => (IPlaylist)t.Result.Data,
                        cancellationToken,
                        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, // will return default(IPlaylist) in the case of cancellation
                        TaskScheduler.Default);
        }

        /// <summary>
        /// Artist lookup by numeric id, with the same cast-only continuation as GetPlaylist and no
        /// authentication check.
        /// </summary>
        public Task<IArtist> GetArtist(uint id, CancellationToken cancellationToken)
        {
            var request = RestRequest.Get()
                .WithUrl("artists/{id}")
                .AddUrlSegment("id", id);

            return
                ExecuteRequest<Artist>(request, cancellationToken)
                    .ContinueWith(
                        task => (IArtist)task.Result.Data,
                        cancellationToken,
                        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, // will return default(IArtist) in the case of cancellation
                        TaskScheduler.Default);
        }

        /// <summary>
        /// Album lookup by numeric id, following the same pattern as GetArtist.
        /// </summary>
        public Task<IAlbum> GetAlbum(uint id, CancellationToken cancellationToken)
        {
            var request = RestRequest.Get()
                .WithUrl("albums/{id}")
                .AddUrlSegment("id", id);

            return
                ExecuteRequest<Album>(request, cancellationToken)
                    .ContinueWith(
                        t => (IAlbum)t.Result.Data,
                        cancellationToken,
                        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, // will return default(IAlbum) in the case of cancellation
                        TaskScheduler.Default);
        }

        /// <summary>
        /// Credits come back as a plain list, not a paged fragment, so there is no snapshot here.
        /// Each entry has Deserialize(this) called on it before it is added, and entries are
        /// returned in response order.
        /// </summary>
        public Task<IEnumerable<IContributorEntry>> GetAlbumContributors(uint albumId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Get()
                .WithUrl("albums/{id}/credits")
                .AddUrlSegment("id", albumId);

            return
                ExecuteRequest<List<ContributorEntry>>(request, cancellationToken)
                    .ContinueWith<IEnumerable<IContributorEntry>>(
                        t =>
                        {
                            var data = t.Result.Data;
                            var contributorEntries = new List<IContributorEntry>();
                            
                            // If the response carries no list, data is null and this loop throws,
                            // which faults the returned task.
                            foreach (var contributorEntry in data)
                            {
                                contributorEntry.Deserialize(this);
                                contributorEntries.Add(contributorEntry);
                            }
                            return contributorEntries;
                        },
                        cancellationToken,
                        TaskContinuationOptions.NotOnCanceled, // will return default in the case of cancellation
                        TaskScheduler.Default);
        }

        /// <summary>
        /// includeImageLink is sent as the includeImageLinks query value. The biography is returned
        /// cast to its interface, without further processing.
        /// </summary>
        public Task<IArtistBiography> GetArtistBio(uint artistId, bool includeImageLink, CancellationToken cancellationToken)
        {
            var request = RestRequest.Get()
                .WithUrl("artists/{id}/bio")
                .AddUrlSegment("id", artistId)
                .AddQueryString("includeImageLinks", includeImageLink);

            return
                ExecuteRequest<ArtistBiography>(request, cancellationToken)
                    .ContinueWith(
                        t => (IArtistBiography)t.Result.Data,
                        cancellationToken,
                        TaskContinuationOptions.NotOnCanceled, // will return default(IArtistBiography) in the case of cancellation
                        TaskScheduler.Default);
        }

        public Task<ISnapshot<ITrack>> GetArtistsTopTracks(uint artistId, CancellationToken cancellationToken)
        {
            return GetArtistsTopTracks(artistId, null, cancellationToken);
        }

        /// <summary>
        /// Paged like the other snapshots: the first 50 top tracks arrive with the initial request,
        /// and other ranges are fetched when the snapshot is read.
        /// </summary>
        public Task<ISnapshot<ITrack>> GetArtistsTopTracks(uint artistId, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Track, ITrack>(
                () =>
                    RestRequest.Get()
                        .WithUrl("artists/{id}/toptracks")
                        .AddUrlSegment("id", artistId),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> GetArtistAlbums(uint artistId, EAlbumTypeFilter typeFilter, CancellationToken cancellationToken)
        {
            return GetArtistAlbums(artistId, typeFilter, null, cancellationToken);
        }

        /// <summary>
        /// typeFilter is handed to the factory, which decides how it appears in the request. Paging
        /// is added afterwards by GetSnapshot.
        /// </summary>
        public Task<ISnapshot<IAlbum>> GetArtistAlbums(uint artistId, EAlbumTypeFilter typeFilter, ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Album, IAlbum>(
                () => requestFactory.GetArtistAlbums(artistId, typeFilter),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetAlbumTracks(uint albumId, CancellationToken cancellationToken)
        {
            return GetAlbumTracks(albumId, null, cancellationToken);
        }

        /// <summary>
        /// Album tracks come through the factory's request and are paged by GetSnapshot.
        /// </summary>
        public Task<ISnapshot<ITrack>> GetAlbumTracks(uint albumId, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Track, ITrack>(
                () => requestFactory.GetAlbumTracks(albumId),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetSimiliarArtists(uint artistId, CancellationToken cancellationToken)
        {
            return GetSimiliarArtists(artistId, null, cancellationToken);
        }

        /// <summary>
        /// Similar artists for one artist id, paged like the other artist snapshots.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetSimiliarArtists(uint artistId, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Artist, IArtist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("artists/{id}/similar")
                        .AddUrlSegment("id", artistId),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetArtistFollowers(uint artistId, CancellationToken cancellationToken)
        {
            return GetArtistFollowers(artistId, null, cancellationToken);
        }

        /// <summary>
        /// Followers endpoint for one artist, returned as an artist snapshot.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetArtistFollowers(uint artistId, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Artist, IArtist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("artists/{id}/followers")
                        .AddUrlSegment("id", artistId),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetRelatedArtists(uint artistId, CancellationToken cancellationToken)
        {
            return GetRelatedArtists(artistId, null, cancellationToken);
        }

        /// <summary>
        /// Related artists endpoint, following the same snapshot pattern as GetSimiliarArtists.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetRelatedArtists(uint artistId, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Artist, IArtist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("artists/{id}/related")
                        .AddUrlSegment("id", artistId),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetArtistInfluencers(uint artistId, CancellationToken cancellationToken)
        {
            return GetArtistInfluencers(artistId, null, cancellationToken);
        }

        /// <summary>
        /// Influencers endpoint, following the same snapshot pattern as the other artist lists.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetArtistInfluencers(uint artistId, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Artist, IArtist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("artists/{id}/influencers")
                        .AddUrlSegment("id", artistId),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetPlaylistTracks(string aPlaylistId, CancellationToken aCancellationToken)
        {
            return GetPlaylistTracks(aPlaylistId, null, aCancellationToken);
        }

        /// <summary>
        /// The playlist id is passed to the factory unchanged; no authentication check is made.
        /// </summary>
        public Task<ISnapshot<ITrack>> GetPlaylistTracks(string aPlaylistId, ISnapshot<ITrack> aExistingSnapshot, CancellationToken aCancellationToken)
        {
            return
                GetSnapshot<Track, ITrack>(
                    () => requestFactory.GetPlaylistTracks(aPlaylistId), aItem => aItem, aExistingSnapshot,
                    aCancellationToken);
        }

        public Task<ISnapshot<IAlbum>> SearchAlbums(string query, CancellationToken cancellationToken)
        {
            return SearchAlbums(query, null, cancellationToken);
        }

        /// <summary>
        /// The query goes into the query string, and GetSnapshot adds limit and offset after it.
        /// Every page request built later from this lambda therefore repeats the same query.
        /// </summary>
        public Task<ISnapshot<IAlbum>> SearchAlbums(string query, ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Album, IAlbum>(
                () =>
                    RestRequest.Get()
                        .WithUrl("search/albums")
                        .AddQueryString("query", query),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> SearchArtists(string query, CancellationToken cancellationToken)
        {
            return SearchArtists(query, null, cancellationToken);
        }

        /// <summary>
        /// Artist search, paged in the same way as SearchAlbums.
        /// </summary>
        public Task<ISnapshot<IArtist>> SearchArtists(string query, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Artist, IArtist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("search/artists")
                        .AddQueryString("query", query),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> SearchTracks(string query, CancellationToken cancellationToken)
        {
            return SearchTracks(query, null, cancellationToken);
        }

        /// <summary>
        /// Track search, paged in the same way as SearchAlbums.
        /// </summary>
        public Task<ISnapshot<ITrack>> SearchTracks(string query, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Track, ITrack>(
                () =>
                    RestRequest.Get()
                        .WithUrl("search/tracks")
                        .AddQueryString("query", query),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> SearchPlaylists(string query, CancellationToken cancellationToken)
        {
            return SearchPlaylists(query, null, cancellationToken);
        }

        /// <summary>
        /// Playlist search, paged in the same way as SearchAlbums.
        /// </summary>
        public Task<ISnapshot<IPlaylist>> SearchPlaylists(string query, ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Playlist, IPlaylist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("search/playlists")
                        .AddQueryString("query", query),
                aItem => aItem, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetTrackRadio(uint trackId, CancellationToken cancellationToken)
        {
            return GetTrackRadio(trackId, null, cancellationToken);
        }

        /// <summary>
        /// Radio for one track id, returned as a paged track snapshot.
        /// </summary>
        public Task<ISnapshot<ITrack>> GetTrackRadio(uint trackId, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetSnapshot<Track, ITrack>(
                () =>
                    RestRequest.Get()
                        .WithUrl("tracks/{id}/radio")
                        .AddUrlSegment("id", trackId),
                item => item, existingSnapshot, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> GetUserFavouriteAlbums(CancellationToken cancellationToken)
        {
            return GetUserFavouriteAlbums(null, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> GetUserFavouriteAlbums(ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            // UserId is read here, so this overload throws on an unauthenticated session before
            // the three-argument overload is reached.
            return GetUserFavouriteAlbums(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Fetches the favourite id summary in one unpaged call, unlike the per-kind favourite
        /// snapshots.
        /// </summary>
        public Task<FavouritesSummary> GetUserFavourites(CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            var request = RestRequest.Get()
                .WithUrl("users/{id}/favorites/ids")
                .AddUrlSegment("id", UserId);

            return ExecuteRequest<FavouritesSummary>(request, cancellationToken)
                .ContinueWith(
                    aTask => aTask.Result.Data,
                    cancellationToken,
                    TaskContinuationOptions.NotOnCanceled, // will return default in the case of cancellation
                    TaskScheduler.Default);
        }

        /// <summary>
        /// Favourite endpoints return wrapper objects, so the cast unwraps Item. The snapshot
        /// therefore holds albums, not favourite entries.
        /// </summary>
        public Task<ISnapshot<IAlbum>> GetUserFavouriteAlbums(string userId, ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Favourite<Album>, IAlbum>(
                () => requestFactory.GetFavouriteAlbums(userId),
                aSrc => aSrc.Item,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> GetUserFavouritePlaylists(CancellationToken cancellationToken)
        {
            return GetUserFavouritePlaylists(null, cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> GetUserFavouritePlaylists(ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetUserFavouritePlaylists(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Uses the same Favourite wrapper unwrapping as GetUserFavouriteAlbums, here for
        /// playlists.
        /// </summary>
        public Task<ISnapshot<IPlaylist>> GetUserFavouritePlaylists(string userId, ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Favourite<Playlist>, IPlaylist>(
                () => requestFactory.GetFavouritePlaylists(userId),
                aSrc => aSrc.Item,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetUserFavouriteTracks(CancellationToken cancellationToken)
        {
            return GetUserFavouriteTracks(null, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetUserFavouriteTracks(ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetUserFavouriteTracks(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Uses the same Favourite wrapper unwrapping, here for tracks.
        /// </summary>
        public Task<ISnapshot<ITrack>> GetUserFavouriteTracks(string userId, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Favourite<Track>, ITrack>(
                () => requestFactory.GetFavouriteTracks(userId),
                aSrc => aSrc.Item,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetUserFavouriteArtists(CancellationToken cancellationToken)
        {
            return GetUserFavouriteArtists(null, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetUserFavouriteArtists(ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetUserFavouriteArtists(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Uses the same Favourite wrapper unwrapping, here for artists.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetUserFavouriteArtists(string userId, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Favourite<Artist>, IArtist>(
                () => requestFactory.GetFavouriteArtists(userId),
                aSrc => aSrc.Item,
                existingSnapshot,
                cancellationToken);
        }

        public Task<bool> AddUserFavouriteAlbum(uint albumId, CancellationToken cancellationToken)
        {
            return AddUserFavouriteAlbum(UserId, albumId, cancellationToken);
        }

        /// <summary>
        /// This overload has no authentication check of its own. The two-argument overload fails
        /// early only because reading UserId checks it.
        /// </summary>
        public Task<bool> AddUserFavouriteAlbum(string userId, uint albumId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Post()
                .WithUrl("users/{id}/favorites/albums")
                .AddUrlSegment("id", userId)
                .AddToRequestBody("albumId", albumId);

            // With OnlyOnRanToCompletion, a faulted or cancelled request leaves the returned task
            // cancelled. Callers then see cancellation rather than the request's exception; false
            // comes only from a completed request whose WasSuccess is false.
            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouriteAlbum(uint albumId, CancellationToken cancellationToken)
        {
            return DeleteUserFavouriteAlbum(UserId, albumId, cancellationToken);
        }

        /// <summary>
        /// Album id and user id both go into the path; the continuation behaves as in
        /// AddUserFavouriteAlbum.
        /// </summary>
        public Task<bool> DeleteUserFavouriteAlbum(string userId, uint albumId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Delete()
                .WithUrl("users/{id}/favorites/albums/{albumId}")
                .AddUrlSegment("id", userId)
                .AddUrlSegment("albumId", albumId);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> AddUserFavouriteArtist(uint artistId, CancellationToken cancellationToken)
        {
            return AddUserFavouriteArtist(UserId, artistId, cancellationToken);
        }

        /// <summary>
        /// The artist id is sent in the body, not the path; the continuation behaves as in
        /// AddUserFavouriteAlbum.
        /// </summary>
        public Task<bool> AddUserFavouriteArtist(string userId, uint artistId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Post()
                .WithUrl("users/{id}/favorites/artists")
                .AddUrlSegment("id", userId)
                .AddToRequestBody("artistId", artistId);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouriteArtist(uint artistId, CancellationToken cancellationToken)
        {
            return DeleteUserFavouriteArtist(UserId, artistId, cancellationToken);
        }

        public Task<bool> DeleteUserFavouriteArtist(string userId, uint artistId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Delete()
                .WithUrl("users/{id}/favorites/artists/{artistId}")
                .AddUrlSegment("id", userId)
                .AddUrlSegment("artistId", artistId);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> AddUserFavouritePlaylist(string playlistUuid, CancellationToken cancellationToken)
        {
            return AddUserFavouritePlaylist(UserId, playlistUuid, cancellationToken);
        }

        /// <summary>
        /// The playlist favourite is keyed by the playlist's uuid string rather than a numeric id.
        /// </summary>
        public Task<bool> AddUserFavouritePlaylist(string userId, string playlistUuid, CancellationToken cancellationToken)
        {
            var request = RestRequest.Post()
                .WithUrl("users/{id}/favorites/playlists")
                .AddUrlSegment("id", userId)
                .AddToRequestBody("uuid", playlistUuid);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouritePlaylist(string playlistUuid, CancellationToken cancellationToken)
        {
            return DeleteUserFavouritePlaylist(UserId, playlistUuid, cancellationToken);
        }

        public Task<bool> DeleteUserFavouritePlaylist(string userId, string playlistUuid, CancellationToken cancellationToken)
        {
            var request = RestRequest.Delete()
                .WithUrl("users/{id}/favorites/playlists/{uuid}")
                .AddUrlSegment("id", userId)
                .AddUrlSegment("uuid", playlistUuid);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> AddUserFavouriteTrack(uint trackId, CancellationToken cancellationToken)
        {
            return AddUserFavouriteTrack(UserId, trackId, cancellationToken);
        }

        /// <summary>
        /// The track id is sent in the body; a faulted or cancelled request gives a cancelled task,
        /// as in the other favourite calls.
        /// </summary>
        public Task<bool> AddUserFavouriteTrack(string userId, uint trackId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Post()
                .WithUrl("users/{id}/favorites/tracks")
                .AddUrlSegment("id", userId)
                .AddToRequestBody("trackId", trackId);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouriteTrack(uint trackId, CancellationToken cancellationToken)
        {
            return DeleteUserFavouriteTrack(UserId, trackId, cancellationToken);
        }

        /// <summary>
        /// Track favourite removal, with the track id in the path.
        /// </summary>
        public Task<bool> DeleteUserFavouriteTrack(string userId, uint trackId, CancellationToken cancellationToken)
        {
            var request = RestRequest.Delete()
                .WithUrl("users/{id}/favorites/tracks/{trackId}")
                .AddUrlSegment("id", userId)
                .AddUrlSegment("trackId", trackId);

            return ExecuteRequest(request, cancellationToken).ContinueWith(
                t => t.Result.WasSuccess,
                cancellationToken,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
        }

        public Task<ISnapshot<IAlbum>> GetUserRecommendedAlbums(CancellationToken cancellationToken)
        {
            return GetUserRecommendedAlbums(null, cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> GetUserRecommendedAlbums(ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetUserRecommendedAlbums(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Recommendation lists are paged like the other album snapshots, after an authentication
        /// check.
        /// </summary>
        public Task<ISnapshot<IAlbum>> GetUserRecommendedAlbums(string userId, ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Album, IAlbum>(
                () =>
                    RestRequest.Get()
                        .WithUrl("users/{id}/recommendations/albums")
                        .AddUrlSegment("id", userId),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }
        
        public Task<ISnapshot<ITrack>> GetUserRecommendedTracks(CancellationToken cancellationToken)
        {
            return GetUserRecommendedTracks(null, cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetUserRecommendedTracks(ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetUserRecommendedTracks(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Track recommendations for the given user id, paged by GetSnapshot.
        /// </summary>
        public Task<ISnapshot<ITrack>> GetUserRecommendedTracks(string userId, ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Track, ITrack>(
                () =>
                    RestRequest.Get()
                        .WithUrl("users/{id}/recommendations/tracks")
                        .AddUrlSegment("id", userId),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetUserRecommendedArtists(CancellationToken cancellationToken)
        {
            return GetUserRecommendedArtists(null, cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetUserRecommendedArtists(ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            return GetUserRecommendedArtists(UserId, existingSnapshot, cancellationToken);
        }

        /// <summary>
        /// Artist recommendations for the given user id, paged by GetSnapshot.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetUserRecommendedArtists(string userId, ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iTidalSession.IsAuthenticated) throw new UnauthenticatedSessionException();

            return GetSnapshot<Artist, IArtist>(
                () =>
                    RestRequest.Get()
                        .WithUrl("users/{id}/recommendations/artists")
                        .AddUrlSegment("id", userId),
                aItem => aItem,
                existingSnapshot,
                cancellationToken);
        }
        
        /// <summary>
        /// Sends one request for the first 50 items and builds a Snapshot sized by that response's
        /// Total. The first page stays captured in the closure, so a read at index 0 for up to 50
        /// items makes no further request. Any other read goes to Read, which rebuilds the request
        /// from aRequestFn with its own limit and offset.
        /// </summary>
        private Task<ISnapshot<TDest>> GetSnapshot<TSource, TDest>(Func<IRestRequest> aRequestFn, Func<TSource, TDest> aCastFn, ISnapshot<TDest> aExistingSnapshot, CancellationToken aCancellationToken) 
        {
            // Limit 50 equals kMaxFetchSize, and the shortcut below depends on that: any read at
            // index 0 with a count of at most 50 is answered from this page.
            var request = aRequestFn.Invoke()
                .AddQueryString("limit", 50)
                .AddQueryString("offset", 0);

            return
                ExecuteRequest<DeserializableFragment<TSource>>(request, aCancellationToken)
                    .ContinueWith<ISnapshot<TDest>>(
                        aTask =>
                        {
                            // Total from this first response is what the Snapshot is built with.
                            // The captured Items are reused by every shortcut read.
                            var searchResult = aTask.Result.Data;
                            return new Snapshot<TSource, TDest>(
                                searchResult.Total,
                                delegate(uint aIndex, uint aCount, CancellationToken aClientCancellationToken,
                                        Action<IFragment<TDest>> aCallback, Action<Exception> aErrorCallback,
                                        Action aModifiedCallback)
                                {
                                    // Index 0 with count 20 takes the first 20 cached items. Index
                                    // 0 with count 120, or index 10 with count 5, goes to Read
                                    // instead.
                                    if (aIndex == 0 && aCount <= kMaxFetchSize)
                                    {
                                        // The first page may hold more items than requested
                                        var items = searchResult.Items.Select(x => aCastFn.Invoke(x));
                                        // Select and Take are deferred LINQ, so aCastFn runs over
                                        // the cached items only when the fragment's items are
                                        // enumerated.
                                        aCallback.Invoke(new Fragment<TDest>(aIndex, items.Take((int)aCount)));
                                    }
                                    else
                                        Read(aRequestFn, aIndex, aCount, aClientCancellationToken, aCallback,
                                            aErrorCallback, aCastFn);
                                });
                        },
                        aCancellationToken,
                        TaskContinuationOptions.NotOnCanceled, // will return default in the case of cancellation
                        TaskScheduler.Default);
        }

        /// <summary>
        /// Sends one request with no paging parameters and wraps the whole returned list, together
        /// with the cast, in a ListSnapshot.
        /// </summary>
        private Task<ISnapshot<TDest>> GetListSnapshot<TSource, TDest>(Func<IRestRequest> aRequestFn,
            Func<TSource, TDest> aCastFn, CancellationToken aCancellationToken)
        {
            var request = aRequestFn.Invoke();

            return
                ExecuteRequest<List<TSource>>(request, aCancellationToken)
                    .ContinueWith<ISnapshot<TDest>>(
                        aTask => new ListSnapshot<TSource, TDest>(aTask.Result.Data, aCastFn),
                        aCancellationToken,
                        TaskContinuationOptions.NotOnCanceled,
                        TaskScheduler.Default);
        }
        
        /// <summary>
        /// Each request runs on its own linked token source, which is cancelled by either the
        /// caller's token or the client-wide one. A continuation disposes that source once the
        /// request finishes in any state. The request task itself is returned, not that
        /// continuation.
        /// </summary>
        private Task<IRestResponse<T>> ExecuteRequest<T>(IRestRequest request, CancellationToken aCancellationToken) where T: new()
        {
            var tokenSource = CreateLinkedSourceForRequest(aCancellationToken);
            var task = iTidalSession.Execute<T>(request, tokenSource.Token);

            task.ContinueWith(_ => tokenSource.Dispose());

            return task;
        }

        /// <summary>
        /// Non-generic twin of the method above, for calls whose callers read only WasSuccess and
        /// never a deserialised body.
        /// </summary>
        private Task<IRestResponse> ExecuteRequest(IRestRequest request, CancellationToken aCancellationToken)
        {
            var tokenSource = CreateLinkedSourceForRequest(aCancellationToken);
            var task = iTidalSession.Execute(request, tokenSource.Token);

            task.ContinueWith(_ => tokenSource.Dispose());

            return task;
        }
        
        /// <summary>
        /// Covers the range from aIndex for aCount items with requests of at most 50, sends them
        /// all at once, and reports one fragment starting at aIndex once every request ends. For
        /// aIndex 60 and aCount 75 it sends limit 50 at offset 60 and limit 25 at offset 110, then
        /// joins their items in that order.
        /// </summary>
        private void Read<TSource, TDest>(Func<IRestRequest> aRequestFn, uint aIndex, uint aCount,
            CancellationToken aCancellationToken, Action<IFragment<TDest>> aCallback, Action<Exception> aErrorCallback,
            Func<TSource, TDest> aCastFn)
        {
            var tasks = new List<Task<IRestResponse<DeserializableFragment<TSource>>>>();
            var fetchSize = kMaxFetchSize;
            var toFetch = aCount;
            var from = aIndex;

            // count is never zero while toFetch is positive, so toFetch shrinks on every pass and
            // the loop ends.
            while (toFetch > 0)
            {
                var count = Math.Min(toFetch, fetchSize);
                var request = aRequestFn.Invoke()
                    .AddQueryString("limit", count)
                    .AddQueryString("offset", from);

                // Requests are started here without waiting, so every chunk is in flight at the
                // same time.
                tasks.Add(ExecuteRequest<DeserializableFragment<TSource>>(request, aCancellationToken));
                
                toFetch -= count;
                from += count;
            }

            // ContinueWhenAll waits for every chunk, including faulted and cancelled ones, before
            // deciding what to report.
            Task.Factory.ContinueWhenAll(
                tasks.ToArray(),
                (completedTasks) =>
                {
                    // Once the reader's token is cancelled, neither callback is called, even if
                    // some chunks succeeded.
                    if (aCancellationToken.IsCancellationRequested)
                        return;

                    var failedTasks = completedTasks.Where(t => t.IsFaulted);

                    if (failedTasks.Any())
                    {
                        foreach (var failed in failedTasks)
                        {
                            // Each fault is marked handled, so none is raised later as an
                            // unobserved task exception; only the first is passed on.
                            failed.Exception.Handle(e => true);
                        }
                        // InnerException unwraps to the first inner exception of the first faulted
                        // chunk, in request order.
                        aErrorCallback(failedTasks.First().Exception.InnerException);
                    }
                    else if (!completedTasks.Any(t => t.IsCanceled))
                    {
                        // SelectMany follows task order, which is offset order, so items come out
                        // in index order. Take then trims anything beyond aCount that the server
                        // returned.
                        var allTracks =
                            completedTasks.SelectMany(t => t.Result.Data.Items)
                                .Select(x => aCastFn.Invoke(x));

                        aCallback.Invoke(new Fragment<TDest>(aIndex, allTracks.Take((int)aCount)));
                    }
                });
        }

        /// <summary>
        /// Dispose cancels iCancellationTokenSource before disposing it, so IsCancellationRequested
        /// being true also covers a disposed source. In that case an already-cancelled token is
        /// used, because reading Token from a disposed source throws ObjectDisposedException. The
        /// linked source is then cancelled from the moment it is created.
        /// </summary>
        private CancellationTokenSource CreateLinkedSourceForRequest(CancellationToken providedToken)
        {
            var token = iCancellationTokenSource.IsCancellationRequested ? new CancellationToken(true) : iCancellationTokenSource.Token;
            var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, providedToken);
            return tokenSource;
        }

        /// <summary>
        /// Runs the disposing path and tells the runtime that no finalizer call is needed for this
        /// object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancel runs before Dispose, so every linked request token is signalled while the
                // source is still valid. IsCancellationRequested also stays true for later calls
                // to CreateLinkedSourceForRequest.
                iCancellationTokenSource.Cancel();
                iCancellationTokenSource.Dispose();
                // The session is disposed last, after the cancellation above has reached requests
                // that were using it.
                iTidalSession.Dispose();
            }
        }
    }
}
