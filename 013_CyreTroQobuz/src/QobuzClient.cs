/*
 * Wraps a Qobuz session to call REST endpoints for the catalog, search, user favourites, purchases
 * and playlist edits, and turns the responses into domain objects. List queries go through
 * GetSnapshot. It fetches a first page of 50 items at offset 0 and returns a Snapshot whose reader
 * serves later ranges on demand through Read, either from that cached first response or from a new
 * request. Every request goes through one of the ExecuteRequest overloads, which link the caller's
 * token to a client-wide cancellation source, so Dispose cancels all requests still running. Each
 * non-null item returned has Deserialize called with this client before callers see it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
namespace CyreTro.Qobuz
{
    public class QobuzClient : IDisposable
    {
        /// <summary>
        /// The client owns this session: Dispose disposes it together with the client's own
        /// cancellation source.
        /// </summary>
        private readonly QobuzSession iQobuzSession;
        private readonly QobuzRequestFactory requestFactory;
        /// <summary>
        /// Client-wide cancellation source. Every per-request token is linked to it, so cancelling
        /// it in Dispose cancels every request still in flight.
        /// </summary>
        private readonly CancellationTokenSource iCancellationTokenSource;
        public const string kQobuzCodec = "qobuz.com";

        public QobuzClient(QobuzSession aQobuzSession)
        {
            iQobuzSession = aQobuzSession;
            requestFactory = new QobuzRequestFactory();
            iCancellationTokenSource = new CancellationTokenSource();
        }

        public bool IsAuthenticated => iQobuzSession.IsAuthenticated;

        /// <summary>
        /// Lets code in the same assembly see the client-wide token, which becomes cancelled once
        /// Dispose has run.
        /// </summary>
        internal CancellationToken CancellationToken
        {
            get { return iCancellationTokenSource.Token; }
        }


        ///////////////////////////
        // Public methods.
        ///////////////////////////
        public Task<ISnapshot<IAlbum>> GetFeaturedAlbums(string slug, CancellationToken cancellationToken)
        {
            // The factory is passed as a lambda rather than a built request, so GetSnapshot and
            // Read can build a fresh request for every page they fetch.
            return GetSnapshot<FeaturedAlbumsResponse, Album, IAlbum>(
                () => requestFactory.GetFeaturedAlbums(slug),
                response => response.Albums,
                cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> GetFeaturedPlaylists(string slug, CancellationToken cancellationToken)
        {
            return GetSnapshot<FeaturedPlaylistsResponse, Playlist, IPlaylist>(
                () => requestFactory.GetFeaturedPlaylists(slug),
                response => response.Playlists,
                cancellationToken);
        }

        public Task<IAlbum> GetAlbum(string albumId, CancellationToken cancellationToken)
        {
            // A single-object fetch: no paging and no limit or offset parameters.
            var request = RestRequest
                .Get()
                .WithUrl("album/get")
                .AddQueryString("album_id", albumId);

            // With NotOnCanceled, a cancelled request cancels the continuation, so the returned
            // task ends Canceled. A faulted request makes task.Result throw inside the
            // continuation, so the returned task faults.
            var updatedAlbum = ExecuteRequest<Album>(request, cancellationToken)
                .ContinueWith<IAlbum>(task =>
                {
                    var album = task.Result.Data;
                    // The album is deserialized against this client before it is handed out, just
                    // as GetSnapshot does for each list item.
                    album.Deserialize(this);
                    return album;
                }, cancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
            return updatedAlbum;
        }

        public Task<ISnapshot<IAlbum>> GetArtistAlbums(uint artistId, CancellationToken cancellationToken)
        {
            return GetSnapshot<ArtistAlbumsResponse, Album, IAlbum>(
                () => requestFactory.GetArtistAlbums(artistId),
                response => response.Albums,
                cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetAlbumTracks(string albumId, CancellationToken cancellationToken)
        {
            return GetSnapshot<AlbumTracklistResponse, Track, ITrack>(
                () => requestFactory.GetAlbumTracks(albumId),
                response => response.Tracks,
                cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetPlaylistTracks(string playlistId, CancellationToken cancellationToken)
        {
            return GetSnapshot<PlaylistTracklistResponse, Track, ITrack>(
                () => requestFactory.GetPlaylistTracks(playlistId),
                response => response.Tracks,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetSimiliarArtists(string artistId, CancellationToken cancellationToken)
        {
            // Makes no request. It completes at once with an empty snapshot whatever id or token
            // is passed.
            return Task.FromResult<ISnapshot<IArtist>>(new ListSnapshot<IArtist>(new IArtist[0]));
        }

        public Task<ISnapshot<IAlbum>> SearchAlbums(string query, CancellationToken cancellationToken)
        {
            // Search requests are built inline and share the SearchResult response shape. The type
            // parameter picks the category, and the accessor lambda picks the matching fragment
            // from the result.
            return GetSnapshot<SearchResult, Album, IAlbum>(
                () => RestRequest
                    .Get()
                    .WithUrl("catalog/search")
                    .AddQueryString("query", query)
                    .AddQueryString("type", "albums"),
                aSearchResult => aSearchResult.Albums,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> SearchArtists(string query, CancellationToken cancellationToken)
        {
            return
                GetSnapshot<SearchResult, Artist, IArtist>(
                    () => RestRequest
                        .Get()
                        .WithUrl("catalog/search")
                        .AddQueryString("query", query)
                        .AddQueryString("type", "artists"),
                    aSearchResult => aSearchResult.Artists,
                    cancellationToken);
        }

        public Task<ISnapshot<ITrack>> SearchTracks(string query, CancellationToken cancellationToken)
        {
            return
                GetSnapshot<SearchResult, Track, ITrack>(
                    () => RestRequest
                        .Get()
                        .WithUrl("catalog/search")
                        .AddQueryString("query", query)
                        .AddQueryString("type", "tracks"),
                    aSearchResult => aSearchResult.Tracks,
                    cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> SearchPlaylists(string query, CancellationToken cancellationToken)
        {
            return
                GetSnapshot<SearchResult, Playlist, IPlaylist>(
                    () => RestRequest
                        .Get()
                        .WithUrl("catalog/search")
                        .AddQueryString("query", query)
                        .AddQueryString("type", "playlists"),
                    aSearchResult => aSearchResult.Playlists,
                    cancellationToken);
        }

        public Task<ISnapshot<IAlbum>> GetUserFavouriteAlbums(ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            // The authentication check runs synchronously, before any task exists. An
            // unauthenticated caller therefore gets the exception from the call itself, not from
            // awaiting the task.
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            return GetSnapshot<FavouriteAlbumsResponse, Album, IAlbum>(
                requestFactory.GetFavouriteAlbums,
                response => response.Albums,
                cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetUserFavouriteTracks(ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            return GetSnapshot<FavouriteTracksResponse, Track, ITrack>(
                requestFactory.GetFavouriteTracks,
                response => response.Tracks,
                cancellationToken);
        }

        public Task<ISnapshot<IPlaylist>> GetUserPlaylists(ISnapshot<IPlaylist> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            return GetSnapshot<UserPlaylistsResponse, Playlist, IPlaylist>(
                requestFactory.GetUserPlaylists,
                response => response.Playlists,
                cancellationToken);
        }

        public Task<ISnapshot<IArtist>> GetUserFavouriteArtists(ISnapshot<IArtist> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            return GetSnapshot<FavouriteArtistsResponse, Artist, IArtist>(
                requestFactory.GetFavouriteArtists,
                response => response.Artists,
                cancellationToken);
        }

        public Task<bool> AddUserFavouriteAlbum(string albumId, CancellationToken cancellationToken)
        {
            // The favourite is added with POST, and the id goes in the query string as album_ids.
            var request = RestRequest
                .Post()
                .WithUrl("favorite/create")
                .AddQueryString("album_ids", albumId);

            return
                ExecuteRequest(request, cancellationToken)
                    .ContinueWith(t => t.Result.WasSuccess, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouriteAlbum(string albumId, CancellationToken cancellationToken)
        {
            // Removal uses the DELETE verb against favorite/delete, with the same album_ids
            // parameter as the add call.
            var request = RestRequest
                .Delete()
                .WithUrl("favorite/delete")
                .AddQueryString("album_ids", albumId);

            return
                ExecuteRequest(request, cancellationToken)
                    .ContinueWith(t => t.Result.WasSuccess, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public Task<bool> AddUserFavouriteArtist(string artistId, CancellationToken cancellationToken)
        {
            // Same pattern as the album favourite, keyed by artist_ids.
            var request = RestRequest
                .Post()
                .WithUrl("favorite/create")
                .AddQueryString("artist_ids", artistId);

            return
                ExecuteRequest(request, cancellationToken)
                    .ContinueWith(t => t.Result.WasSuccess, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouriteArtist(string artistId, CancellationToken cancellationToken)
        {
            var request = RestRequest
                .Delete()
                .WithUrl("favorite/delete")
                .AddQueryString("artist_ids", artistId);

            return
                ExecuteRequest(request, cancellationToken)
                    .ContinueWith(t => t.Result.WasSuccess, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public Task<bool> AddUserFavouriteTrack(string trackId, CancellationToken cancellationToken)
        {
            // Same pattern as the album favourite, keyed by track_ids.
            var request = RestRequest
                .Post()
                .WithUrl("favorite/create")
                .AddQueryString("track_ids", trackId);

            return
                ExecuteRequest(request, cancellationToken)
                    .ContinueWith(t => t.Result.WasSuccess, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public Task<bool> DeleteUserFavouriteTrack(string trackId, CancellationToken cancellationToken)
        {
            var request = RestRequest
                .Delete()
                .WithUrl("favorite/delete")
                .AddQueryString("track_ids", trackId);

            return
                ExecuteRequest(request, cancellationToken)
                    .ContinueWith(t => t.Result.WasSuccess, cancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public Task<ISnapshot<IAlbum>> GetPurchasedAlbums(ISnapshot<IAlbum> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            return GetSnapshot<PurchasedAlbumsResponse, Album, IAlbum>(
                requestFactory.GetUserPurchasedAlbums,
                response => response.Albums,
                cancellationToken);
        }

        public Task<ISnapshot<ITrack>> GetPurchasedTracks(ISnapshot<ITrack> existingSnapshot, CancellationToken cancellationToken)
        {
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            return GetSnapshot<PurchasedTracksResponse, Track, ITrack>(
                requestFactory.GetUserPurchasedTracks,
                response => response.Tracks,
                cancellationToken);
        }

        /// <summary>
        /// Unlike the snapshot methods, this uses await, so a faulted request rethrows its own
        /// exception directly rather than wrapped in an AggregateException.
        /// </summary>
        public async Task<IPlaylist> CreatePlaylist(string name, CancellationToken cancellationToken)
        {
            Do.Assert(!string.IsNullOrEmpty(name), "Empty playlist name");

            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            // The playlist is created with a GET request and always with is_public set to 1.
            var request = RestRequest
                .Get()
                .WithUrl("playlist/create")
                .AddQueryString("name", name)
                .AddQueryString("is_public", "1");

            // ConfigureAwait(false) lets the rest of the method run on a thread-pool thread
            // instead of returning to the caller's context.
            var response = await ExecuteRequest<Playlist>(request, cancellationToken).ConfigureAwait(false);

            var playlist = response.Data;
            // Deserialized against this client, the same way items from the list queries are.
            playlist.Deserialize(this);

            return playlist;
        }

        public Task<bool> DeletePlaylist(IPlaylist playlist, CancellationToken cancellationToken)
        {
            // A null playlist becomes a null id, which the overload below asserts against.
            return DeletePlaylist(playlist?.Id, cancellationToken);
        }

        public async Task<bool> DeletePlaylist(uint? playlistId, CancellationToken cancellationToken)
        {
            Do.Assert(playlistId.HasValue, "No playlist id given");

            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            var request = RestRequest
                .Get()
                .WithUrl("playlist/delete")
                .AddQueryString("playlist_id", playlistId.Value);

            var response = await ExecuteRequest(request, cancellationToken).ConfigureAwait(false);
            return response.WasSuccess;
        }

        public async Task<bool> AddTracksToPlaylist(uint playlistId, IReadOnlyList<string> trackIds, CancellationToken cancellationToken)
        {
            Do.Assert(trackIds != null && trackIds.Count > 0, "No tracks to add.");
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            // One id is sent as it is, and several are joined with commas. For example,
            // ["11","12","13"] becomes "11,12,13".
            var trackIdsValue = trackIds.Count == 1 ? trackIds[0] : string.Join(",", trackIds);
            var request = RestRequest
                .Get()
                .WithUrl("playlist/addTracks")
                .AddQueryString("playlist_id", playlistId)
                .AddQueryString("track_ids", trackIdsValue);

            var response = await ExecuteRequest(request, cancellationToken).ConfigureAwait(false);
            return response.WasSuccess;
        }

        public async Task<bool> RemoveTracksFromPlaylist(uint playlistId, IReadOnlyList<string> trackIds, CancellationToken cancellationToken)
        {
            Do.Assert(trackIds != null && trackIds.Count > 0, "No tracks to add");
            if (!iQobuzSession.IsAuthenticated)
                throw new UnauthenticatedSessionException();

            // The joined list is sent under playlist_track_ids rather than the track_ids parameter
            // that adding uses.
            var trackIdsValue = trackIds.Count == 1 ? trackIds[0] : string.Join(",", trackIds);
            var request = RestRequest
                .Get()
                .WithUrl("playlist/deleteTracks")
                .AddQueryString("playlist_id", playlistId)
                .AddQueryString("playlist_track_ids", trackIdsValue);

            var response = await ExecuteRequest(request, cancellationToken).ConfigureAwait(false);
            return response.WasSuccess;
        }


        ///////////////////////////
        // Private methods.
        ///////////////////////////

        private Task<ISnapshot<TDest>> GetSnapshot<TResponse, TSource, TDest>(Func<IRestRequest> aRequestFn, Func<TResponse, DeserializableFragment<TSource>> aPropertyAccessor, CancellationToken aCancellationToken)
            where TResponse : class, new()
            where TSource : TDest, IDeserializable<QobuzClient>
        {
            //So retries can update query without build setting new endpoint
            var firstRequest = aRequestFn();
            // The first page is fixed at limit 50 and offset 0. The reader below relies on this
            // when it serves index 0 with a count up to 50 from this response.
            firstRequest.AddQueryString("limit", 50u);
            firstRequest.AddQueryString("offset", 0u);

            // NotOnCanceled means a cancelled first request cancels the returned task, and no
            // snapshot is built.
            return ExecuteRequest<TResponse>(firstRequest, aCancellationToken).ContinueWith<ISnapshot<TDest>>(task =>
            {
                // Throwing the AggregateException of the request makes this continuation fault, so
                // the returned task faults with that exception wrapped again.
                if (task.IsFaulted)
                    throw task.Exception;

                // The total comes from the first response. The lambda is the reader that the
                // snapshot calls with an index, a count, a token and three callbacks: items, error
                // and modified.
                return new Snapshot<TSource, TDest>(aPropertyAccessor(task.Result.Data).Total,
                    (aIndex, aCount, aClientCancellationToken, aCallback, aErrorCallback, aModifiedCallback) =>
                    {
                        // Only a range starting at 0 and no longer than the first page is served
                        // from the cached response. For example, index 0 with count 20 returns the
                        // first 20 cached items without a request. Index 0 with count 80, or index
                        // 50 with count 50, goes to Read.
                        if (aIndex == 0 && aCount <= 50)
                        {
                            //First page
                            var snapshotItems = aPropertyAccessor(task.Result.Data).Items;
                            var projection =
                                snapshotItems.Select(
                                    x =>
                                    {
                                        // Null items are not deserialized but are still passed
                                        // through, so the fragment keeps their positions.
                                        if (x != null)
                                            x.Deserialize(this);
                                        return (TDest)x;
                                    }).Take((int)aCount).ToList();
                            aCallback(new Fragment<TDest>(aIndex, projection));
                        }
                        else
                        {
                            Read(aRequestFn, aIndex, aCount, aClientCancellationToken, aCallback, aErrorCallback, aModifiedCallback, aPropertyAccessor);
                        }
                    });
            }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        /// <summary>
        /// The returned task is the session's own task, not the disposal continuation, so callers
        /// see its result, fault or cancellation unchanged.
        /// </summary>
        private Task<IRestResponse<T>> ExecuteRequest<T>(IRestRequest request, CancellationToken aCancellationToken) where T : new()
        {
            var tokenSource = CreateLinkedSourceForRequest(aCancellationToken);

            var task = iQobuzSession.Execute<T>(request, tokenSource.Token);

            // This continuation has no options and runs whatever the outcome, so the linked source
            // is disposed after every request.
            task.ContinueWith(_ =>
            {
                tokenSource.Dispose();
            });

            return task;
        }

        /// <summary>
        /// Untyped twin of the overload above, used by calls that only need the response's
        /// WasSuccess flag.
        /// </summary>
        private Task<IRestResponse> ExecuteRequest(IRestRequest request, CancellationToken aCancellationToken)
        {
            var tokenSource = CreateLinkedSourceForRequest(aCancellationToken);

            var task = iQobuzSession.Execute(request, tokenSource.Token);

            task.ContinueWith(_ =>
            {
                tokenSource.Dispose();
            });

            return task;
        }

        /// <summary>
        /// Fetches an arbitrary range with a new request. It reports the items to aCallback as a
        /// fragment starting at aIndex, and a failed request to aErrorCallback.
        /// </summary>
        private void Read<TResponse, TSource, TDest>(Func<IRestRequest> aRequestFn, uint aIndex, uint aCount, CancellationToken aCancellationToken,
            Action<IFragment<TDest>> aCallback, Action<Exception> aErrorCallback, Action aModifiedCallback, Func<TResponse, DeserializableFragment<TSource>> aPropertyAccessor)
            where TResponse : class, new()
            where TSource : TDest, IDeserializable<QobuzClient>
        {
            //So retries can update query without build setting new endpoint
            var request = aRequestFn();
            // The range maps straight onto the query. For example, index 100 with count 25 sends
            // limit 25 and offset 100.
            request.AddQueryString("limit", aCount);
            request.AddQueryString("offset", aIndex);

            // With NotOnCanceled, a cancelled request runs neither callback, so the snapshot hears
            // nothing for that range.
            ExecuteRequest<TResponse>(request, aCancellationToken).ContinueWith(task =>
            {

                try
                {
                    // If the request faulted, task.Result throws an AggregateException here, and
                    // the catch below turns it into an error callback.
                    var fragment = aPropertyAccessor(task.Result.Data);

                    // Unlike the first-page path, no Take is applied. Every item the server
                    // returned for this range is passed on, including nulls.
                    var deserialised = new List<TDest>(fragment.Items.Count);

                    foreach (var actual in fragment.Items)
                    {
                        if (actual != null)
                            actual.Deserialize(this);
                        deserialised.Add(actual);
                    }

                    aCallback(new Fragment<TDest>(aIndex, deserialised));
                }
                catch (AggregateException e)
                {
                    // Handle marks every inner exception as handled. The error callback then
                    // receives the first inner exception of the request task.
                    e.Handle((_) => true);
                    aErrorCallback(task.Exception.InnerException);
                }
            }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        private CancellationTokenSource CreateLinkedSourceForRequest(CancellationToken providedToken)
        {
            // Once the client source is cancelled, for example after Dispose, a token that is
            // already cancelled is used instead of reading Token, which would throw
            // ObjectDisposedException after Dispose. The linked source is cancelled when either
            // token is, so a request started after Dispose begins already cancelled.
            return CancellationTokenSource.CreateLinkedTokenSource(iCancellationTokenSource.IsCancellationRequested ? new CancellationToken(true) : iCancellationTokenSource.Token, providedToken);
        }

        public void Dispose() 
        {
            Dispose(true);
            // Dispose(true) does all the cleanup, so no finalizer needs to run for this object.
            GC.SuppressFinalize(this);
        }
 
        protected virtual void Dispose(bool disposing) 
        { 
            if (disposing) 
            {
                // Cancel runs before Dispose so that requests still running see cancellation
                // through their linked tokens. The owned session is disposed last.
                iCancellationTokenSource.Cancel();
                iCancellationTokenSource.Dispose();
                iQobuzSession.Dispose();
            }
        }
    }
}
