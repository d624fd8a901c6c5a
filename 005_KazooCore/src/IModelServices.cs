using System;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// The current room; Room is null while no room is chosen (ModelRoom).
    /// </summary>
    public interface IModelRoom
    {
        IStandardRoom Room { get; }
    }

    /// <summary>
    /// What a room is playing, kept current while it lives (RoomInfo).
    /// </summary>
    public interface IRoomInfo : IDisposable
    {
        IInfoChannel Channel { get; }
        IInfoMetadata Metadata { get; }
        IInfoMetatext Metatext { get; }
        IInfoDetails Details { get; }
    }

    /// <summary>
    /// The media endpoints the views browse, by id (MediaEndpointManager).
    /// </summary>
    public interface IMediaEndpointManager
    {
        IWatchable<INeverNull<IProxyMediaEndpoint>> MediaEndpoint(string aId);
        void Register(string aId, IProxyMediaEndpoint aMediaEndpoint);
        void UnRegister(string aId);
    }

    /// <summary>
    /// The search bar's state and the profile of the selected tile (ModelSearch).
    /// </summary>
    public interface IModelSearch : IDisposable
    {
        IWatchable<bool> Visible { get; }
        IWatchable<bool> Searching { get; }
        IWatchable<ISearchProfile> CurrentProfile { get; }
        IObservable<string> WhenSearchChanges { get; }
        void SetSearchChanged(string newSearchTerm);
        void SetVisible(bool aVisible);
        void SetSearching(bool aSearching);
    }

    /// <summary>
    /// How a source is searched: its endpoint and one tab per searched tag (SearchProfile).
    /// </summary>
    public interface ISearchProfile
    {
        string EndpointId { get; }
        bool Available { get; }
        bool AppendWildcard { get; }
        IEnumerable<ISearchTabProfile> Tabs { get; }
    }

    public interface ISearchTabProfile
    {
        string Title { get; }
        ITag Tag { get; }
        bool PresentationHintSimpleView { get; }
    }

    /// <summary>
    /// The music servers found, the ones chosen for My Music and the active one
    /// (ModelStandardMedia).
    /// </summary>
    public interface IModelStandardMedia : IDisposable
    {
        IWatchable<IMusicEndpoint> MusicEndpoint { get; }
        IWatchableUnordered<Watchable<IMusicEndpoint>> SelectedMusicEndpoints { get; }
        IWatchableOrdered<IProxyMediaEndpoint> MusicEndpoints { get; }
        IList<MediaServerSetting> SelectedEndpoints { get; }
        void SetMusicEndpoint(string aId);
        void AddSelected(string aId);
        void RemoveSelected(string aId);
    }

    /// <summary>
    /// One shared playlist writer per room (PlaylistWriterManager).
    /// </summary>
    public interface IPlaylistWriterManager : IDisposable
    {
        IKazooPlaylistWriter GetWriter(IStandardRoom aRoom);
    }

    /// <summary>
    /// A room's playlist writer; InsertAvailable is false while the room cannot take tracks.
    /// </summary>
    public interface IKazooPlaylistWriter : IStandardPlaylistWriter, IDisposable
    {
        IWatchable<bool> InsertAvailable { get; }
    }

    /// <summary>
    /// The platform's app store: whether an app is installed, open it or its store page.
    /// </summary>
    public interface IModelAppStoreHandler
    {
        bool CanQueryAppInstallationState { get; }
        bool IsAppInstalled(EStoreApp aApp);
        void OpenStoreApp(EStoreApp aApp);
        void OpenStoreInstallerPage(EStoreApp aApp);
        void OpenWebLink(string aUrl);
    }
}
