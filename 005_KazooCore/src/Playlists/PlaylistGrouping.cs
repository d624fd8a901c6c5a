using System;
using System.Collections.Generic;

namespace Kazoo.Core.Playlists
{
    /// <summary>
    /// An item of a grouped playlist; Index is its place in the grouped list.
    /// </summary>
    public interface IGroupedPlaylistItem<T>
    {
        T Item { get; }
        int Index { get; }
    }

    /// <summary>
    /// Heads a group: for a run of items with one album it stands for the album (Item is its first
    /// track) and its children are the tracks; a run of one is a parent with no children.
    /// </summary>
    public interface IGroupedPlaylistParentItem<T> : IGroupedPlaylistItem<T>
    {
        IEnumerable<IGroupedPlaylistChildItem<T>> Children { get; }
    }

    public interface IGroupedPlaylistChildItem<T> : IGroupedPlaylistItem<T>
    {
        IGroupedPlaylistParentItem<T> Parent { get; }
    }

    /// <summary>
    /// Groups runs of consecutive items with the same key, e.g. keys A, A, B give a parent for A
    /// with two children, then a parent for B with none: four grouped items in all.
    /// </summary>
    public class PlaylistGrouping<T>
    {
        private readonly IEnumerable<T> iItems;

        public PlaylistGrouping(IEnumerable<T> aItems)
        {
            iItems = aItems;
        }

        public IEnumerable<IGroupedPlaylistItem<T>> GroupBy(Func<T, string> aKey)
        {
            var grouped = new List<IGroupedPlaylistItem<T>>();
            var run = new List<T>();
            string key = null;

            foreach (var item in iItems)
            {
                var itemKey = aKey(item);
                if (run.Count > 0 && itemKey != key)
                {
                    AddRun(grouped, run);
                }
                key = itemKey;
                run.Add(item);
            }
            AddRun(grouped, run);

            return grouped;
        }

        private static void AddRun(List<IGroupedPlaylistItem<T>> aGrouped, List<T> aRun)
        {
            if (aRun.Count == 0)
            {
                return;
            }

            var parent = new ParentItem(aRun[0], aGrouped.Count);
            aGrouped.Add(parent);

            if (aRun.Count > 1)
            {
                foreach (var item in aRun)
                {
                    var child = new ChildItem(item, aGrouped.Count, parent);
                    parent.iChildren.Add(child);
                    aGrouped.Add(child);
                }
            }
            aRun.Clear();
        }

        private class ParentItem : IGroupedPlaylistParentItem<T>
        {
            public readonly List<IGroupedPlaylistChildItem<T>> iChildren = new List<IGroupedPlaylistChildItem<T>>();

            public ParentItem(T aItem, int aIndex)
            {
                Item = aItem;
                Index = aIndex;
            }

            public T Item { get; private set; }
            public int Index { get; private set; }
            public IEnumerable<IGroupedPlaylistChildItem<T>> Children { get { return iChildren; } }
        }

        private class ChildItem : IGroupedPlaylistChildItem<T>
        {
            public ChildItem(T aItem, int aIndex, IGroupedPlaylistParentItem<T> aParent)
            {
                Item = aItem;
                Index = aIndex;
                Parent = aParent;
            }

            public T Item { get; private set; }
            public int Index { get; private set; }
            public IGroupedPlaylistParentItem<T> Parent { get; private set; }
        }
    }
}
