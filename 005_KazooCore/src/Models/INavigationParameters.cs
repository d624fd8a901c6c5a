/*
 * Defines the parameter contracts passed to navigable view models: a base with tree position,
 * title and animation flags, and extensions that add a streaming service id, an endpoint with its
 * datum as JSON, tab selection, a search term or a room name.
 */
using System.Collections.Generic;

namespace Kazoo.Core.Models
{
    /// <summary>
    /// What a navigable view model is shown with: its id in the view-state tree, its parent's id,
    /// its title and the presentation flags.
    /// </summary>
    public interface INavigationParameters
    {
        string Id { get; set; }
        string ParentId { get; set; }
        string Title { get; set; }
        bool PreventNavigateDownOnFirstItem { get; set; }
        bool PreventAnimationOnClose { get; set; }
        bool PreventAnimationOnOpen { get; set; }
        bool IsReplayed { get; set; }

        /// <summary>
        /// Clone and Merge let parameters be copied and combined through the interface, without
        /// knowing the concrete type.
        /// </summary>
        INavigationParameters Clone();
        void Merge(INavigationParameters aParams);
    }

    public interface IStreamingServiceNavigationParameters : INavigationParameters
    {
        string ServiceId { get; set; }
    }

    public interface IMediaEndpointNavigationParameters : INavigationParameters
    {
        string MediaEndpointId { get; set; }
        string DatumJson { get; set; }
        MediaEndpointType MediaEndpointType { get; set; }
        string SelectedDatumJson { get; set; }
        int SelectedIndex { get; set; }
        IEnumerable<string> TabContent { get; set; }
    }

    public interface ITabbedNavigationParameters : INavigationParameters
    {
        uint TagId { get; set; }
        bool Selected { get; set; }
    }

    /// <summary>
    /// Combines the endpoint and tabbed contracts, so a search tab carries both a datum and a tag
    /// id.
    /// </summary>
    public interface ISearchTabbedNavigationParameters : IMediaEndpointNavigationParameters, ITabbedNavigationParameters
    {
        string TileId { get; set; }
        string Search { get; set; }
        bool PresentationHintSimpleView { get; set; }
    }

    public interface IRoomNavigationParameters : INavigationParameters
    {
        string RoomName { get; set; }
    }
}
