/*
 * Declares the shared enums for tiles, browse layout, auto-lock, store apps and user
 * notifications; EBusyState is the one flag set, whose reasons can be combined.
 */
using System;

namespace Kazoo.Core
{
    /// <summary>
    /// Why a browsable tile cannot show its content yet; None when it can.
    /// </summary>
    [Flags]
    public enum EBusyState
    {
        /// <summary>
        /// None is zero, so a tile is ready only when no reason bit is set. Each other member is a
        /// distinct bit, so reasons combine with bitwise OR, e.g. Loading | MediaServerUnavailable
        /// = 1 + 128 = 129.
        /// </summary>
        None = 0,
        Loading = 1 << 0,
        SelectedRoomUnavailable = 1 << 1,
        PlaylistSourceUnavailable = 1 << 2,
        SingleSourceUnavailable = 1 << 3,
        RadioSourceUnavailable = 1 << 4,
        StreamingServiceUnavailable = 1 << 5,
        LocalPlaylistsUnavailable = 1 << 6,
        MediaServerUnavailable = 1 << 7,
        NoExternalInputs = 1 << 8,
        NoRoomsFound = 1 << 9,
        NoTilesAvailable = 1 << 10,
        /// <summary>
        /// The highest bit is 1 &lt;&lt; 11 = 2048, so all twelve reasons fit in the low bits of
        /// the int.
        /// </summary>
        NoTileSelected = 1 << 11
    }

    /// <summary>
    /// ETileType has no explicit values, so EMyMusic is zero and the default.
    /// </summary>
    public enum ETileType
    {
        EMyMusic,
        EStreamingService,
        EMyPlaylists,
        ERadio,
        EInputs,
        EInput,
        EPins,
        ESpotify
    }

    public enum EAutoLock
    {
        Never,
        Always,
        WhileCharging
    }

    public enum EBrowseView
    {
        Auto,
        Grid,
        List
    }

    public enum EStoreApp
    {
        Spotify
    }

    public enum EMessageNotificationType
    {
        Info,
        Warning,
        Error,
        Success
    }

    /// <summary>
    /// The predefined messages shown to the user; Custom carries its own text.
    /// </summary>
    public enum EMessageNotification
    {
        /// <summary>
        /// Custom is zero and thus the default value; the other members name fixed messages.
        /// </summary>
        Custom,
        CollectingTracks,
        TrackUnavailable,
        SetStation,
        SetMix,
        AppendDsTrackFailed,
        AppendDsTrackSuccess,
        AppendDsTracksSuccess,
        AppendPlaylistTrackSuccess,
        AppendPlaylistTracksSuccess,
        AppendYourFavouritesSuccess,
        AppendYourFavouritesListSuccess,
        RemoveYourFavouritesFailed,
        RemoveYourFavouritesListFailed,
        AddedToFavourites,
        RemovedFromFavourites,
        CreatePlaylistFailed,
        CreatePlaylistTrackSuccess,
        CreatePlaylistTracksSuccess,
        DeleteAllDsTracksSuccess,
        DeleteDsTrackSuccess,
        DeleteDsTrackFailed,
        DeleteDsTracksSuccess,
        DeleteDsTracksFailed,
        DeletePlaylistSuccess,
        DeletePlaylistFailed,
        RenamePlaylistSuccess,
        RenamePlaylistFailed,
        ReorderPlaylistTrackFailed,
        PinsInvokeFailure,
        PinsDeleteFailure,
        PinsSwapFailure,
        PinsSetFailure,
        SubmitTicketFailed
    }
}
