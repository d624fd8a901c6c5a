using System.Collections.Generic;
using System.Linq;
using Kazoo.Core.Playlists;
using Xunit;

namespace AppTests.KazooCore
{
    public class PlaylistGroupingTests
    {
        // "album/artist" per track, in play-queue order
        private static PlaylistGroupingByAlbum<string> Group(params string[] aTracks)
        {
            return new PlaylistGroupingByAlbum<string>(aTracks, t => t.Split('/')[0], t => t.Split('/')[1]);
        }

        [Fact]
        public void RunsOfOneAlbumBecomeAGroupHeadingItsTracksAndASingleTrackStandsAlone()
        {
            var grouping = Group("A/x", "A/x", "B/y", "A/x", "C/x", "C/z");

            var rows = grouping.GroupedItems.Select(i => (i is IGroupedPlaylistParentItem<string> p ? (p.Children.Any() ? "album " : "single ") : "track ") + i.Item + "@" + i.Index).ToList();
            Assert.Equal(new[] { "album A/x@0", "track A/x@1", "track A/x@2", "single B/y@3", "single A/x@4", "album C/x@5", "track C/x@6", "track C/z@7" }, rows);

            // each row's group, the row heading each group, and the header names (none for a single)
            Assert.Equal(new[] { 0, 0, 0, 1, 2, 3, 3, 3 }, grouping.GroupByIndex);
            Assert.Equal(new[] { 0, 3, 4, 5 }, grouping.IndexByGroup);
            Assert.Equal(new[] { "A", null, null, "C" }, grouping.AlbumNames);

            // only the album whose tracks have different artists is a compilation
            Assert.Equal(new[] { "C/x" }, grouping.CompilationHeaderItems.Select(h => h.Item));
        }
    }
}
