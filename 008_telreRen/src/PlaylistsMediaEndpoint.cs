/*
 * Turns the stored playlists into a media endpoint, using a storage provider it is given and does
 * not own. Sessions are handed out on the watchable thread. Every session shares the endpoint's
 * storage provider, datum factory and one cancellation token, so Dispose cancels work in open
 * sessions and later requests get null. CreatePlaylist and CreateTrack build unsaved objects whose
 * datums carry browse ids made by the support object keyed on kId. GetPlaylist maps such a datum
 * back to a stored playlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace telreRen
{
    /// <summary>
    /// The local playlists as a media endpoint: List gives the playlists, Browse a playlist's
    /// tracks. It also builds new playlists and tracks with their browse datums.
    /// </summary>
    public class PlaylistsMediaEndpoint : IProxyMediaEndpoint
    {
        /// <summary>
        /// Both the endpoint's Id and the key of its BrowseTreeSupport, so ids written into datums
        /// here are the ones GetPlaylist reads back.
        /// </summary>
        private const string kId = "playlists";

        private readonly IWatchableThread iWatchableThread;
        private readonly ITagManager iTagManager;
        private readonly IPlaylistsStorageProvider iPlaylistsStorageProvider;
        private readonly PlaylistsMediaDatumFactory iMediaDatumFactory;
        private readonly CancellationTokenSource iCancellationTokenSource;
        private readonly DisposeHandler iDisposeHandler;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aWatchableThread"></param>
        /// <param name="aTagManager"></param>
        /// <param name="aPlaylistsStorageProvider"></param>
        public PlaylistsMediaEndpoint(IWatchableThread aWatchableThread, ITagManager aTagManager, IPlaylistsStorageProvider aPlaylistsStorageProvider)
        {
            iWatchableThread = aWatchableThread;
            iTagManager = aTagManager;
            iPlaylistsStorageProvider = aPlaylistsStorageProvider;
            iMediaDatumFactory = new PlaylistsMediaDatumFactory(aTagManager, new BrowseTreeSupport(kId, aTagManager));
            iCancellationTokenSource = new CancellationTokenSource();
            iDisposeHandler = new DisposeHandler();
        }

        public string Id { get { return kId; } }

        public string Name { get { return "Playlists"; } }

        public string ManufacturerName { get { return string.Empty; } }

        public IEnumerable<string> Attributes { get { return new[] { "Browse", "List" }; } }

        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            // Scheduling puts the callback on the watchable thread in both outcomes, including the
            // null reply after Dispose.
            iWatchableThread.Schedule(() =>
            {
                // WhenNotDisposed returns false once iDisposeHandler is disposed; the caller then
                // gets null instead of a session.
                if (!iDisposeHandler.WhenNotDisposed(() => aCallback(new PlaylistsMediaEndpointSession(iWatchableThread, iTagManager, iPlaylistsStorageProvider, iMediaDatumFactory, iCancellationTokenSource.Token))))
                {
                    aCallback(null);
                }
            });
        }

        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            // This endpoint offers no tabs, so the callback always gets an empty sequence.
            iWatchableThread.Schedule(() => aCallback(Enumerable.Empty<string>()));
        }

        /// <summary>
        /// The stored playlist a browse datum stands for, or null.
        /// </summary>
        public IPlaylist GetPlaylist(IMediaDatum aMediaDatum)
        {
            var id = iMediaDatumFactory.Support.GetKeyId(aMediaDatum);
            // Searches only the provider's current watchable value, so a playlist that is built
            // but not yet stored and reloaded gives null.
            return iPlaylistsStorageProvider.WatchablePlaylists.Value.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>
        /// A new playlist (not yet stored) holding a track for each of aTracks, in order.
        /// </summary>
        public IPlaylist CreatePlaylist(IEnumerable<IMediaMetadata> aTracks, string aTitle, uint aPosition)
        {
            var playlist = new Playlist() { Position = aPosition };
            // Each track's position is its zero-based index in aTracks; three tracks get 0, 1 and
            // 2, and each holds a reference to this playlist.
            var tracks = aTracks.Select((t, i) => CreateTrack(playlist, t, (uint)i)).ToList();
            // The datum has no parent and uses the playlist's Id as it stands after construction,
            // which ties the browse id to the stored object.
            var datum = iMediaDatumFactory.Support.CreatePlaylist(null, playlist.Id);
            datum.Add(iTagManager.Playlist.Title, aTitle);
            // The count is stored as text; three tracks give "3".
            datum.Add(iTagManager.Audio.Tracks, tracks.Count.ToString());
            playlist.MediaDatum = datum;
            playlist.Tracks = tracks;
            return playlist;
        }

        /// <summary>
        /// A new track of aPlaylist at aPosition with a copy of aMetadata.
        /// </summary>
        public ITrack CreateTrack(IPlaylist aPlaylist, IMediaMetadata aMetadata, uint aPosition)
        {
            var track = new Track() { Playlist = aPlaylist, Position = aPosition };
            var datum = iMediaDatumFactory.Support.CreateTrack(null, track.Id);
            // Every tag of aMetadata is added on top of the browse id that the support object has
            // already put in the datum.
            foreach (var kvp in aMetadata)
            {
                datum.Add(kvp.Key, kvp.Value);
            }
            track.MediaDatum = datum;
            return track;
        }

        public void Dispose()
        {
            // Disposing first makes CreateSession refuse new sessions. Cancelling the token then
            // ends work in the sessions already handed out.
            iDisposeHandler.Dispose();
            iCancellationTokenSource.Cancel();
        }
    }
}
