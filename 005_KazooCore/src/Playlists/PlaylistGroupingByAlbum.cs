using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace Kazoo.Core.Playlists
{
    /// <summary>
    /// Groups playlist items by album and derives the index tables the edit view uses for headers,
    /// selection and compilation flags.
    /// </summary>
    class PlaylistGroupingByAlbum<T>
    {
        private readonly IEnumerable<IGroupedPlaylistItem<T>> iGroupedItems;
        private readonly IList<IGroupedPlaylistParentItem<T>> iGroupedHeaderItems;
        private readonly IEnumerable<IGroupedPlaylistParentItem<T>> iCompilationHeaderItems;
        private readonly IEnumerable<int> iIndexByGroup;
        private readonly IEnumerable<string> iAlbumNames;
        private readonly IEnumerable<int> iGroupByIndex;

        public PlaylistGroupingByAlbum(IEnumerable<T> aSnapshot, Func<T, string> aGetAlbum, Func<T, string> aGetArtist)
        {
            iGroupedItems = new PlaylistGrouping<T>(aSnapshot).GroupBy(aGetAlbum);

            iGroupedHeaderItems = iGroupedItems.OfType<IGroupedPlaylistParentItem<T>>().ToList();
            // A header counts as a compilation when any child's artist differs from the artist of
            // the header's own item; e.g. children by A, A, B under a header by A make it one.
            iCompilationHeaderItems = iGroupedHeaderItems.Select(h => new { Item = h, Artist = aGetArtist(h.Item) })
                .Where(h => h.Item.Children.Any(c => aGetArtist(c.Item) != h.Artist))
                .Select(h => h.Item).ToList();
            // indices of selectable items only i.e. for albums use the index of the album
            // not the group header.
            iIndexByGroup = iGroupedHeaderItems.Select(h => h.Index).ToList();

            // Headers without children get a null name, so groups that are single tracks show no
            // album title.
            iAlbumNames = iGroupedHeaderItems.Select(h => h.Children.Count() > 0 ? aGetAlbum(h.Item) : null).ToList();

            // One entry per grouped item, header or child, giving the position of its header in
            // the header list.
            iGroupByIndex = iGroupedItems.Select(p => GroupIndexOf(p)).ToList();
        }

        /// <summary>
        /// All items in the playlist grouped so that full albums list their tracks as
        /// child items.
        /// </summary>
        public IEnumerable<IGroupedPlaylistItem<T>> GroupedItems
        {
            get
            {
                return iGroupedItems;
            }
        }

        /// <summary>
        /// Allows the group headers to be mapped onto a selectable index used by the
        /// reorder logic and NOT to be used for the UI scroll position.
        /// </summary>
        /// <param name="aItem">The item to get the index of. If the item is a child item its parents index is returned</param>
        public int GroupIndexOf(IGroupedPlaylistItem<T> aItem)
        {
            if (aItem is IGroupedPlaylistParentItem<T>)
            {
                return iGroupedHeaderItems.IndexOf(aItem as IGroupedPlaylistParentItem<T>);
            }
            else
            {
                // A non-header item is assumed to be a child; any other item type makes the cast
                // null and throws here.
                return iGroupedHeaderItems.IndexOf((aItem as IGroupedPlaylistChildItem<T>).Parent);
            }
        }

        /// <summary>
        /// The grouped header items that have tracks with different artists - i.e. compilation
        /// albums
        /// </summary>
        public IEnumerable<IGroupedPlaylistItem<T>> CompilationHeaderItems
        {
            get
            {
                return iCompilationHeaderItems;
            }
        }

        /// <summary>
        /// The index of each group header item
        /// </summary>
        public IEnumerable<int> IndexByGroup
        {
            get
            {
                return iIndexByGroup;
            }
        }

        /// <summary>
        /// The album names of each grouped album
        /// </summary>
        public IEnumerable<string> AlbumNames
        {
            get
            {
                return iAlbumNames;
            }
        }

        /// <summary>
        /// The group index of each grouped item
        /// </summary>
        public IEnumerable<int> GroupByIndex
        {
            get
            {
                return iGroupByIndex;
            }
        }
    }
}
