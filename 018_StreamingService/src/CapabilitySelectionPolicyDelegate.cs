/*
 * Predicate over a topology group, used as a capability selection policy.
 */
using CyreTro.Os.App;

namespace StreamingService
{
    public delegate bool CapabilitySelectionPolicyDelegate(ITopologyGroup group);
}
