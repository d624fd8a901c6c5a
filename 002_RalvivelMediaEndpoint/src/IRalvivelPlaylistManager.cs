/*
 * Extends the endpoint playlist contract with an observable stream that signals when playlists
 * change.
 */
using System;

using CyreTro.MediaEndpoint.Support;

namespace Ralvivel.MediaEndpoint
{
    internal interface IRalvivelPlaylistManager : IMediaEndpointPlaylists
    {
        IObservable<object> WhenPlaylistsChanged { get; }
    }
}
