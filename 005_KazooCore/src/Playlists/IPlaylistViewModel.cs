using System.Windows.Input;
using StreamingService;

namespace Kazoo.Core.Playlists
{
    /// <summary>
    /// A playlist shown by album groups (the room's play queue, or a saved playlist).
    /// </summary>
    public interface IPlaylistViewModel
    {
        IMediaEndpointFavouritesManager MediaEndpointFavouritesManager { get; }
    }

    /// <summary>
    /// One row of a playlist: Track is the track's 1-based number in the playlist, Position the
    /// row's place in the grouped list, GroupIndex the album group it belongs to.
    /// </summary>
    public interface IPlaylistItem
    {
        uint Track { get; }
        uint Position { get; set; }
        int GroupIndex { get; set; }
        bool IsCompilation { get; set; }
        bool Selected { get; set; }
        bool IsFavourited { get; }
        bool CanFavourite { get; }
        ICommand CommandFavourite { get; }
    }

    /// <summary>
    /// The row heading an album group.
    /// </summary>
    public interface IPlaylistAlbum
    {
        int TrackCount { get; }
        string GroupHeader { get; }
        IPlaylistViewModel Parent { get; }
    }

    /// <summary>
    /// A track row inside an album group.
    /// </summary>
    public interface IPlaylistTrack
    {
    }

    /// <summary>
    /// A track row outside any album group.
    /// </summary>
    public interface IPlaylistSingleTrack
    {
    }
}
