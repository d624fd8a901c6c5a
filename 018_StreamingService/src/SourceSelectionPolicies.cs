/*
 * Selection policies that return the first visible source of one kind, ordered by Name, or null
 * when the list is null or no source matches.
 */
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace StreamingService
{
    public static class SourceSelectionPolicies
    {
        public static ITopologySource PlaylistSourceRequired(IEnumerable<ITopologySource> sourceList)
        {
            if (sourceList == null) return null;
            // Sorting by name makes the choice depend on the names alone, not on the order of the
            // list.
            return sourceList.Where(s => (s.Visible && s.IsPlaylistSource()))
                            .OrderBy(s => s.Name).FirstOrDefault();
        }

        public static ITopologySource RadioSourceRequired(IEnumerable<ITopologySource> sourceList)
        {
            if (sourceList == null) return null;
            return sourceList.Where(s => (s.Visible && s.IsRadioSource()))
                            .OrderBy(s => s.Name).FirstOrDefault();
        }
    }
}
