using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kazoo.Core.Models;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// One tile of the main screen (Tile).
    /// </summary>
    public interface ITile : IDisposable, INotifyPropertyChanged
    {
        string Id { get; }
        string SettingsId { get; }
        ETileType Type { get; }
        IWatchable<string> Title { get; }
        IWatchable<string> SubTitle { get; }
    }

    /// <summary>
    /// A tile that opens a screen when selected (BrowsableTile).
    /// </summary>
    public interface IBrowsableTile : ITile
    {
        IWatchable<bool> Selected { get; }
        IWatchable<EBusyState> BusyState { get; }
        IWatchable<bool> Enabled { get; }
        IWatchable<bool> LogoutEnabled { get; }
        IWatchable<bool> HasLogout { get; }
        IWatchable<ISearchProfile> SearchProfile { get; }
        void SetSelected(bool aValue);
        void Logout();
    }

    /// <summary>
    /// A browsable tile over a media endpoint (MediaEndpointTile).
    /// </summary>
    public interface IMediaEndpointTile : IBrowsableTile
    {
        IProxyMediaEndpoint Endpoint { get; }
        MediaEndpointType MediaEndpointType { get; }
    }

    /// <summary>
    /// The tile of one selected music server (MyMusicTile).
    /// </summary>
    public interface IMyMusicTile : IMediaEndpointTile
    {
    }

    /// <summary>
    /// Something that can be pinned from the screen it is shown on.
    /// </summary>
    public interface IPinnable
    {
        bool ShowCommandPin { get; }
        IMvxCommand CommandPin { get; }
    }

    /// <summary>
    /// A tile that plays a source when selected (InputTile, SpotifyTile).
    /// </summary>
    public interface IPresetTile : ITile, IPinnable
    {
        bool Playing { get; }
        void Play();
    }

    /// <summary>
    /// The main screen's tiles and the selected one (ModelStandardTiles, StandardTiles).
    /// </summary>
    public interface IStandardTiles : IDisposable
    {
        IEnumerable<IBrowsableTile> Tiles { get; }
        IWatchableOrdered<ITile> EnabledTiles { get; }
        IWatchable<INullableValue<IBrowsableTile>> SelectedTile { get; }
        void Select(ITile aTile);
    }

    public interface INullableValue<T>
    {
        bool HasValue { get; }
        T Value { get; }
    }
}
