/*
 * Bit tests on ECloudAssociationState values such as those built by AssociatedLocalDevice, where
 * Associated may be combined with ToCurrentUser. Most checks test a single flag, so a combined
 * value passes each of its parts. IsAssociatedWithCurrentUser needs both Associated and
 * ToCurrentUser. IsDeviceAvailable is true unless the NotPresent bit is set. IsNotReady compares
 * for equality, so a value that combines NotReady with other bits counts as ready. IsReady is its
 * negation.
 */
namespace CyreTro.Os.JalleNex.DeviceAssociation
{
    /// Extensions to make determining association state with regard to flags easier.
    public static class ECloudAssociationStateExtensions
    {
        public static bool IsAssociated(this ECloudAssociationState associationState)
        {
            return (associationState & ECloudAssociationState.Associated) != 0;
        }

        public static bool IsNotAssociated(this ECloudAssociationState associationState)
        {
            return (associationState & ECloudAssociationState.NotAssociated) != 0;
        }

        public static bool IsUnclaimed(this ECloudAssociationState associationState)
        {
            return (associationState & ECloudAssociationState.Unclaimed) != 0;
        }

        public static bool IsAssociatedWithCurrentUser(this ECloudAssociationState associationState)
        {
            return IsAssociated(associationState) && (associationState & ECloudAssociationState.ToCurrentUser) != 0;
        }

        public static bool IsDeviceAvailable(this ECloudAssociationState associationState)
        {
            return (associationState & ECloudAssociationState.NotPresent) == 0;
        }

        public static bool IsUnsupported(this ECloudAssociationState associationState)
        {
            return (associationState & ECloudAssociationState.NotSupported) != 0;
        }

        public static bool IsNotReady(this ECloudAssociationState associationState)
        {
            return associationState == ECloudAssociationState.NotReady;
        }

        public static bool IsReady(this ECloudAssociationState associationState)
        {
            return !IsNotReady(associationState);
        }
    }
}
