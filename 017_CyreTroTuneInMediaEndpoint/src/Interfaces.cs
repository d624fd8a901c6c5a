using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.TuneIn.MediaEndpoint
{
    /// <summary>
    /// What the player's TuneIn credentials hold once it has logged in.
    /// </summary>
    public class TuneInCredentials : IStreamingServiceCredentials
    {
        public bool IsAuthenticated { get; set; }
    }

    /// <summary>
    /// Favourites are the user's presets: a station or show is favourited by adding it as a preset.
    /// </summary>
    public interface ITuneInFavouritesManager
    {
        IObservable<IEnumerable<ITag>> WhenFavouritesChange { get; }
        bool CanFavourite(IMediaDatum datum);
        bool IsFavourited(IMediaDatum datum);
        Task ToggleFavourited(IMediaDatum datum, bool state);
    }

    /// <summary>
    /// The user's preset folders, and adding an item to one of them.
    /// </summary>
    public interface IFolderProvider
    {
        void Update();
        void AddTo(string aFolderId, IMediaDatum aDatum);
        IWatchable<IEnumerable<IFolder>> WatchableFolders { get; }
    }

    public interface ITuneInEndpoint : IProxyMediaEndpoint
    {
        /// <summary>
        /// True once both the user name and the password are known, so presets can be changed.
        /// </summary>
        bool IsAuthenticated { get; }
    }

    /// <summary>
    /// An endpoint whose favourites need the user's own password: Verify checks one with the
    /// service before it is set.
    /// </summary>
    public interface IFavouritingRequiresAuthenticationEndpoint
    {
        string Username { get; set; }
        string Password { set; }
        Task<bool> Verify(string aPassword);
    }
}
