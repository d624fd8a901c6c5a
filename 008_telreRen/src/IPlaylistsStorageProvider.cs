/*
 * Exposes the watched playlists, their availability, and a queue for change commands.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace telreRen
{
    public interface IPlaylistsStorageProvider : IDisposable
    {
        IWatchable<IEnumerable<IPlaylist>> WatchablePlaylists { get; }
        ICommandQueue CommandQueue { get; }
        IWatchable<bool> Available { get; }
    }
}
