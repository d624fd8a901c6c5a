/*
 * Policy that picks one topology source from a list of candidates.
 */
using System.Collections.Generic;
using CyreTro.Os.App;

namespace StreamingService
{
    public delegate ITopologySource SourceSelectionPolicyDelegate(IEnumerable<ITopologySource> sourceList);
}
