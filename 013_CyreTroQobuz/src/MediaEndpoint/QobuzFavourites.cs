/*
 * Keeps a cached set of favourite ids for each of album, artist and track, so IsFavourited can
 * answer without a request. The constructor starts a read of all three favourite lists. Toggle
 * sends an add or a delete for one item and then reads all three lists again. Each read pages
 * through every snapshot, builds the id sets, and on the watchable thread swaps in the whole
 * dictionary, calls aChanged and then the per-call callback. A failed read keeps the previous sets
 * but still runs the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// The user's favourite albums, artists and tracks by id: read when made and again after each
    /// change, on the watchable thread; aChanged is called once they are read.
    /// </summary>
    class QobuzFavourites
    {
        readonly IWatchableThread iWatchableThread;
        readonly QobuzClient iClient;
        readonly IBrowseTreeSupport iSupport;
        readonly Action iChanged;
        /// <summary>
        /// Replaced whole rather than edited, and only inside the watchable-thread callback in
        /// Read. It is empty until the first read succeeds, so until then IsFavourited is false for
        /// every datum.
        /// </summary>
        Dictionary<EDatumType, HashSet<string>> iIds = new Dictionary<EDatumType, HashSet<string>>();

        public QobuzFavourites(IWatchableThread aWatchableThread, QobuzClient aClient, IBrowseTreeSupport aSupport, Action aChanged)
        {
            iWatchableThread = aWatchableThread;
            iClient = aClient;
            iSupport = aSupport;
            iChanged = aChanged;
            // The first read has no caller to notify, so only iChanged fires, and only if the read
            // succeeds.
            Read(null);
        }

        public bool CanFavourite(IMediaDatum aDatum)
        {
            // A null datum returns false before iSupport is asked; playlists, containers and other
            // kinds also return false.
            return aDatum != null && iSupport.Supports(aDatum) && new[] { EDatumType.album, EDatumType.artist, EDatumType.track }.Contains(iSupport.GetDatumType(aDatum));
        }

        public bool IsFavourited(IMediaDatum aDatum)
        {
            // TryGetValue covers the time before the first read, when the dictionary has no keys.
            return CanFavourite(aDatum) && iIds.TryGetValue(iSupport.GetDatumType(aDatum), out var ids) && ids.Contains(iSupport.GetKeyId(aDatum));
        }

        public void Toggle(IMediaDatum aDatum, bool aState, Action aCallback)
        {
            var id = iSupport.GetKeyId(aDatum);
            var token = CancellationToken.None;
            Task<bool> change;
            // Any kind other than album or artist falls to the track calls.
            switch (iSupport.GetDatumType(aDatum))
            {
                case EDatumType.album:
                    change = aState ? iClient.AddUserFavouriteAlbum(id, token) : iClient.DeleteUserFavouriteAlbum(id, token);
                    break;
                case EDatumType.artist:
                    change = aState ? iClient.AddUserFavouriteArtist(id, token) : iClient.DeleteUserFavouriteArtist(id, token);
                    break;
                default:
                    change = aState ? iClient.AddUserFavouriteTrack(id, token) : iClient.DeleteUserFavouriteTrack(id, token);
                    break;
            }
            // Runs whether the change succeeded or failed, so aCallback always runs and the sets
            // come back from the service rather than being flipped locally.
            change.ContinueWith(t => Read(aCallback), TaskScheduler.Default);
        }

        void Read(Action aCallback)
        {
            var albums = Ids(iClient.GetUserFavouriteAlbums(null, CancellationToken.None), a => a.Id);
            var artists = Ids(iClient.GetUserFavouriteArtists(null, CancellationToken.None), a => a.Id);
            var tracks = Ids(iClient.GetUserFavouriteTracks(null, CancellationToken.None), t => t.Id);
            // The continuation runs on the thread pool, so the dictionary swap and both callbacks
            // are moved onto the watchable thread.
            Task.WhenAll(albums, artists, tracks).ContinueWith(t => iWatchableThread.Schedule(() =>
            {
                // If any of the three reads faulted or was cancelled, iIds is left as it was and
                // iChanged is not called.
                if (t.IsCompletedSuccessfully)
                {
                    // WhenAll returns results in argument order: albums, then artists, then
                    // tracks.
                    iIds = new Dictionary<EDatumType, HashSet<string>> { [EDatumType.album] = t.Result[0], [EDatumType.artist] = t.Result[1], [EDatumType.track] = t.Result[2] };
                    iChanged();
                }
                aCallback?.Invoke();
            }), TaskScheduler.Default);
        }

        static Task<HashSet<string>> Ids<T>(Task<ISnapshot<T>> aSnapshot, Func<T, string> aId)
        {
            // The first step asks for all Total items of the snapshot in chunks, and Unwrap
            // flattens the nested task. The second step builds the set, so duplicate ids collapse
            // into one. If the snapshot task faulted, t.Result throws and the fault carries
            // through to WhenAll.
            return aSnapshot.ContinueWith(t => t.Result.ReadChunked(t.Result.Total, CancellationToken.None), TaskScheduler.Default).Unwrap()
                .ContinueWith(t => new HashSet<string>(t.Result.Select(aId)), TaskScheduler.Default);
        }
    }
}
