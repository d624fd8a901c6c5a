/*
 * Declares the asynchronous surface of a catalogue client: browse and fetch calls take a URL and
 * return a parsed object, searches take a free-text query, and the username and service state are
 * exposed as observables.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralvivel.Objects;

namespace Ralvivel {

    /// <summary>
    /// One catalogue service (e.g. "deezer") as seen from one device: its browse tree, objects by
    /// URL, searches, the favourite and playlist actions the objects carry, and the sign-in.
    /// </summary>
    public interface IRalvivelClient : IDisposable {
        string DeviceId { get; }
        string ServiceId { get; }
        string ServiceEndpoint { get; }
        /// <summary>
        /// Callers subscribe to these two instead of reading a value once.
        /// </summary>
        IObservable<string> CurrentUsername { get; }
        IObservable<ERalvivelServiceState> State { get; }

        Task<IReadOnlyList<IRalvivelObject>> GetRootBrowseTree(CancellationToken cancellationToken);
        Task<IRalvivelObject> GetObject(string objectUrl, CancellationToken cancellationToken);
        Task<IRalvivelObject> GetContainerContents(string containerUrl, CancellationToken cancellationToken);
        Task<IRalvivelObject> SearchAlbums(string query, CancellationToken cancellationToken);
        Task<IRalvivelObject> SearchArtists(string query, CancellationToken cancellationToken);
        Task<IRalvivelObject> SearchPlaylists(string query, CancellationToken cancellationToken);
        Task<IRalvivelObject> SearchTracks(string query, CancellationToken cancellationToken);
        Task<IRalvivelObject> SearchRadio(string query, CancellationToken cancellationToken);
        /// <summary>
        /// Reports its outcome as a bool, while the playlist request returns the object the service
        /// answers with.
        /// </summary>
        Task<bool> MakeFavouriteRequest(string favouriteUrl, CancellationToken cancellationToken);
        Task<IRalvivelObject> MakePlaylistRequest(string playlistUrl, CancellationToken cancellationToken);
        /// <summary>
        /// Login reports success as a bool; neither sign-in call takes a cancellation token, unlike
        /// the catalogue calls.
        /// </summary>
        Task<bool> Login(string username, string password);
        Task Logout();
    }
}
