/*
 * Declares the contracts a media endpoint uses to build and classify its browse tree, track
 * favourites and edit the playlists its service holds. IBrowseTreeSupport makes MediaDatum values
 * of each EDatumType under a parent container and reads a datum's kind back as that enum.
 * Favourites are grouped by ITag type in IFavouritesCollection instances that an
 * IFavouritesManager registers. Playlist edits return tasks of IPlaylistResponse subtypes, each
 * carrying a success flag and a datum.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    /// <summary>
    /// The kind of a browse datum; its name is written into the datum's id and parsed back.
    /// </summary>
    public enum EDatumType
    {
        /// <summary>
        /// Renaming a member or changing its case changes the ids it writes, so ids written before
        /// would no longer parse back to it.
        /// </summary>
        container,
        playlist,
        album,
        artist,
        track,
        radioStation,
        radioShow,
        podcast,
        episode,
        mix
    }

    public interface IBrowseTreeSupport
    {
        /// <summary>
        /// The nine kind-specific creators, playlist through mix, match the enum's members other
        /// than container; each takes the parent and the item's id, and additionalParams is null
        /// when no extra values are passed.
        /// </summary>
        MediaDatum CreatePlaylist(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateAlbum(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateArtist(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateTrack(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateRadioStation(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateRadioShow(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreatePodcast(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateEpisode(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateMix(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null);
        MediaDatum CreateContainer(IMediaDatum parentContainer, string pathKey, string pathValue, params ITag[] type);
        /// <summary>
        /// This overload puts additionalParams before the tags because a params array must be the
        /// last parameter.
        /// </summary>
        MediaDatum CreateContainer(IMediaDatum parentContainer, string pathKey, string pathValue, Dictionary<string, string> additionalParams, params ITag[] type);
        bool Supports(IMediaDatum mediaDatum);
        string Search(IMediaDatum mediaDatum, string pathKey);
        string GetKeyId(IMediaDatum datum);
        /// <summary>
        /// Returns the same enum the creators above are named after, so a caller can branch on a
        /// datum's kind.
        /// </summary>
        EDatumType GetDatumType(IMediaDatum datum);
    }

    /// <summary>
    /// The ids of one kind of favourite (albums, tracks...) as the service holds them.
    /// </summary>
    public interface IFavouritesCollection : IDisposable
    {
        ITag Type { get; }
        IEnumerable<string> FavouriteIds { get; }
        void Refresh(bool aForced);
        Task<bool> AddFavourite(string aId);
        Task<bool> RemoveFavourite(string aId);
    }

    public interface IFavouritesManager
    {
        IEnumerable<ITag> SupportedFavouriteTypes { get; }
        /// <summary>
        /// Favourites are keyed by ITag throughout: a collection exposes its Type, and
        /// GetFavourites and both Signal overloads take one.
        /// </summary>
        IObservable<IEnumerable<ITag>> WhenFavouritesChange { get; }
        void RegisterFavourites(IFavouritesCollection collection);
        void RegisterFavourites(IEnumerable<IFavouritesCollection> collections);
        Task<IEnumerable<string>> GetFavourites(ITag type);
        void Signal(ITag type);
        void Signal(ITag type, bool forcedRefresh);
        Task<bool> SetFavourited(IMediaDatum datum, bool shouldFavourite);
        /// <summary>
        /// The check and eligibility queries come in synchronous and task-returning pairs that take
        /// the same datum.
        /// </summary>
        bool IsFavourited(IMediaDatum datum);
        bool CanFavourite(IMediaDatum datum);
        Task<bool> IsFavouritedAsync(IMediaDatum datum);
        Task<bool> CanFavouriteAsync(IMediaDatum datum);
    }

    public interface IPlaylistResponse
    {
        /// <summary>
        /// A success flag and a datum are all any playlist response carries.
        /// </summary>
        bool Success { get; }
        IMediaDatum Response { get; }
    }

    /// <summary>
    /// These six interfaces declare no members; they only give each playlist operation its own
    /// return type.
    /// </summary>
    public interface IPlaylistAddResponse : IPlaylistResponse { }
    public interface IPlaylistCreateResponse : IPlaylistResponse { }
    public interface IPlaylistRemoveResponse : IPlaylistResponse { }
    public interface IPlaylistClearResponse : IPlaylistResponse { }
    public interface IPlaylistModifyResponse : IPlaylistResponse { }
    public interface IPlaylistMoveResponse : IPlaylistResponse { }

    /// <summary>
    /// A media endpoint's own playlists, kept by the service it stands for.
    /// </summary>
    public interface IMediaEndpointPlaylists : IDisposable
    {
        string ServiceId { get; }
        /// <summary>
        /// Only this query takes a CancellationToken, and it is given the item to be added, so the
        /// playlists offered can depend on it.
        /// </summary>
        Task<IReadOnlyList<IMediaDatum>> GetAvailablePlaylists(IMediaMetadata itemToAdd, CancellationToken cancellationToken);
        Task<IPlaylistCreateResponse> CreatePlaylist(IMediaMetadata creationInformation);
        Task<IPlaylistCreateResponse> CreatePlaylist(IMediaMetadata creationInformation, IReadOnlyList<IMediaMetadata> itemsToAdd);
        Task<bool> DeletePlaylist(IMediaDatum playlist);
        Task<IPlaylistAddResponse> AddItemsToPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToAdd);
        /// <summary>
        /// The second overload adds an int afterIndex, which MovePlaylistItems also takes.
        /// </summary>
        Task<IPlaylistAddResponse> AddItemsToPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToAdd, int afterIndex);
        Task<IPlaylistRemoveResponse> RemoveItemsFromPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToRemove);
        Task<IPlaylistClearResponse> ClearPlaylist(IMediaDatum playlist);
        Task<IPlaylistModifyResponse> ModifyPlaylistMetadata(IMediaDatum playlist, IMediaMetadata modificationInformation);
        Task<IPlaylistMoveResponse> MovePlaylistItems(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToMove, int afterIndex);
    }

    /// <summary>
    /// Tells, for one service, which items can go into its playlists.
    /// </summary>
    public interface IMediaEndpointPlaylistsChecker
    {
        /// <summary>
        /// Only ServiceId is declared, which ties a checker to one service as
        /// IMediaEndpointPlaylists.ServiceId does.
        /// </summary>
        string ServiceId { get; }
    }
}
