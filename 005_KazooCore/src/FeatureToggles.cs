namespace Kazoo.Core
{
    /// <summary>
    /// Class used to toggle development time feature switches
    /// </summary>
    public class FeatureToggles
    {
        /// <summary>
        /// signals whether it is possible to record any pin modes
        /// </summary>
        internal bool AllowAnyPinModes
        {
            // Hard-wired off, so pin mode recording cannot be enabled at run time.
            get
            {
                return false;
            }
        }

        public bool EnableRalvivel
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// LinnLabs and Pins default to on. The other settable toggles default to off.
        /// </summary>
        public bool LinnLabs { get; set; } = true;
        public bool Pins { get; set; } = true;
        public bool AccountPins { get; set; }

        public bool UseCyreTroFetchTabs { get; set; }
    }
}
