/*
 * Defines the read-only object model the JSON readers produce. Every catalogue item is an
 * IRalvivelObject with an item id, service id and type; items that open into a list expose a
 * collection as BrowseContent, and parts such as images, streams and actions hang off the items. A
 * consumer tells items apart by Type, as ActionExtensions does, before relying on a narrower
 * interface. No setters are declared, so values stay as they were built.
 */
using System;
using System.Collections.Generic;

namespace Ralvivel.Objects {

    #region Base

    /// <summary>
    /// Type is the member ActionExtensions tests before it compares ItemId.
    /// </summary>
    public interface IRalvivelObject {
        string ItemId { get; }
        string ServiceId { get; }
        ERalvivelObjectType Type { get; }
    }

    /// <summary>
    /// Implemented by items that open into a list of entries; Playlist returns its Tracks here,
    /// while Listing, Genre and Program store a collection read from "content".
    /// </summary>
    public interface IBrowsableRalvivelObject : IRalvivelObject {
        IRalvivelObjectCollection BrowseContent { get; }
    }

    /// <summary>
    /// A title plus a url, the minimal shape of a plain container; ILanguage, IPlace and IFilter
    /// reuse it.
    /// </summary>
    public interface IGenericContainerItem : IRalvivelObject {
        string Title { get; }
        string Url { get; }
    }

    #endregion

    #region Collections

    public interface IRalvivelObjectCollection {
        IReadOnlyList<IRalvivelObject> Entries { get; }
        ICollectionDetails CollectionDetails { get; }
        IPagination Pagination { get; }
        bool CanPage { get; }
    }

    /// <summary>
    /// Unsigned counts, so none of them can be negative.
    /// </summary>
    public interface ICollectionDetails {
        uint Size { get; }
        uint Limit { get; }
        uint Offset { get; }
    }

    public interface IPagination {
        IPaginationDetails Details { get; }
    }

    public interface IPaginationDetails {
        /// <summary>
        /// Holds the ":value:" slot that the pager fills with a range or a page number.
        /// </summary>
        string BaseUrl { get; }
        /// <summary>
        /// Pagination gives an empty list rather than null when the "pages" member is missing.
        /// </summary>
        IReadOnlyList<uint> AvailablePages { get; }
    }

    #endregion

    #region Parts

    public interface IImage {
        string Url { get; }
        int Height { get; }
        int Width { get; }
    }

    /// <summary>
    /// Only a URL to play from; Radio and Track each hold a list of these.
    /// </summary>
    public interface IStream {
        string Url { get; }
    }

    /// <summary>
    /// Derives from IRalvivelObject, so the same Type and ItemId checks used for items also apply
    /// to actions.
    /// </summary>
    public interface IAction : IRalvivelObject {
        string Url { get; }
    }

    #endregion

    #region Items

    /// <summary>
    /// ReleaseDate is nullable, so an album without a date has no value rather than a default date.
    /// </summary>
    public interface IAlbum : IBrowsableRalvivelObject {
        string Title { get; }
        string Url { get; }
        DateTime? ReleaseDate { get; }
        uint NumberOfTracks { get; }
        IReadOnlyList<IImage> Images { get; }
        IArtist Artist { get; }
        IRalvivelObjectCollection Tracks { get; }
        IReadOnlyList<IAction> Actions { get; }
    }

    public interface IArtist : IBrowsableRalvivelObject {
        string Title { get; }
        string Url { get; }
        IReadOnlyList<IImage> Images { get; }
        IReadOnlyList<IAction> Actions { get; }
    }

    public interface IDirectory : IRalvivelObject {
        string Title { get; }
        string Url { get; }
        IReadOnlyList<IImage> Images { get; }
    }

    public interface IError : IRalvivelObject {
        string Message { get; }
    }

    /// <summary>
    /// Combines both shapes: a titled, addressable container that can also be browsed.
    /// </summary>
    public interface IFilter : IBrowsableRalvivelObject, IGenericContainerItem {
    }

    public interface IForm : IRalvivelObject {
        string Title { get; }
        string PostUrl { get; }
        IEnumerable<IFormField> FormFields { get; }
        IEnumerable<IFormButton> FormButtons { get; }
    }

    public interface IFormField {
        string ParameterId { get; }
        EFormFieldType Type { get; }
        string Title { get; }
        string Description { get; }
        string PrefillValue { get; }
        bool Required { get; }
        IReadOnlyDictionary<string, string> Options { get; }
    }

    public interface IFormButton {
        string Title { get; }
        EFormButtonType Type { get; }
        string Url { get; }
    }

    public interface IListing : IBrowsableRalvivelObject {
        string Title { get; }
        string Url { get; }
        IReadOnlyList<IImage> Images { get; }
    }

    /// <summary>
    /// Program sets HasFixedNumberOfSkips to false when the item does not give it.
    /// </summary>
    public interface IProgram : IBrowsableRalvivelObject {
        string Title { get; }
        string Url { get; }
        IReadOnlyList<IImage> Images { get; }
        IReadOnlyList<IAction> Actions { get; }
        /// <summary>
        /// Set for a program that allows only so many skips, as a free account's does.
        /// </summary>
        bool HasFixedNumberOfSkips { get; }
    }

    /// <summary>
    /// Not browsable: unlike albums and playlists, a track has no BrowseContent.
    /// </summary>
    public interface ITrack : IRalvivelObject {
        string Title { get; }
        string Url { get; }
        IAlbum Album { get; }
        IArtist Artist { get; }
        IReadOnlyList<IImage> Images { get; }
        /// <summary>
        /// In seconds.
        /// </summary>
        int Duration { get; }
        IReadOnlyList<IStream> Streams { get; }
        IReadOnlyList<IAction> Actions { get; }
    }

    /// <summary>
    /// Playlist reads NumberOfTracks from a different member than Tracks, so the count and the
    /// loaded entries need not agree.
    /// </summary>
    public interface IPlaylist : IBrowsableRalvivelObject {
        string Title { get; }
        string Url { get; }
        uint NumberOfTracks { get; }
        IRalvivelObjectCollection Tracks { get; }
        IReadOnlyList<IImage> Images { get; }
        IReadOnlyList<IAction> Actions { get; }
    }

    public interface IGenre : IBrowsableRalvivelObject {
        string Title { get; }
        string Url { get; }
        IReadOnlyList<IImage> Images { get; }
        IReadOnlyList<IAction> Actions { get; }
    }

    /// <summary>
    /// Not browsable itself, but Place and Language each carry their own title and url.
    /// </summary>
    public interface IRadio : IRalvivelObject {
        string Title { get; }
        string Slogan { get; }
        string Description { get; }
        string Url { get; }
        IReadOnlyList<IImage> Images { get; }
        IReadOnlyList<IAction> Actions { get; }
        IPlace Place { get; }
        ILanguage Language { get; }
        IReadOnlyList<IStream> Streams { get; }
        IReadOnlyList<INetwork> Networks { get; }
    }

    public interface ILanguage : IGenericContainerItem {
    }

    public interface IPlace : IGenericContainerItem {
    }

    public interface INetwork : IRalvivelObject {
        string Name { get; }
        string Description { get; }
    }

    #endregion
}
