/*
 * Offers playlist editing and observation. Each mutating call reports through callbacks instead of
 * return values: the success callback receives the resulting playlist, except DeletePlaylist's,
 * which takes none, and the error callback receives the failure. WatchablePlaylists and Available
 * let observers follow the playlist set and whether the service can be used.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace telreRen
{
    public interface IPlaylistManager : IDisposable
    {
        IProxyMediaEndpoint MediaEndpoint { get; }
        IWatchable<IEnumerable<IPlaylist>> WatchablePlaylists { get; }
        IWatchable<bool> Available { get; }
        IPlaylist GetPlaylist(IMediaDatum aMediaDatum);

        void CreatePlaylist(IEnumerable<IMediaMetadata> aTracks, string aTitle, Action<IPlaylist> aCallback, Action<Exception> aError);
        void UpdatePlaylist(IPlaylist aPlaylist, Action<IPlaylist> aCallback, Action<Exception> aError);
        void DeletePlaylist(IPlaylist aPlaylist, Action aCallback, Action<Exception> aError);
        void AppendTracks(IPlaylist aPlaylist, IEnumerable<IMediaMetadata> aTracks, Action<IPlaylist> aCallback, Action<Exception> aError);
        void DeleteTracks(IPlaylist aPlaylist, IEnumerable<ITrack> aTracks, Action<IPlaylist> aCallback, Action<Exception> aError);
        /// <summary>
        /// aInsertAfter names the track that the moved tracks are placed after.
        /// </summary>
        void MoveTracks(IPlaylist aPlaylist, IEnumerable<ITrack> aTracks, ITrack aInsertAfter, Action<IPlaylist> aCallback, Action<Exception> aError);
    }
}
