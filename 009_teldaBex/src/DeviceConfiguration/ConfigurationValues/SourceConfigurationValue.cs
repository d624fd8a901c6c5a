/*
 * Builds the two device keys for one source from its system name and holds a string value for its
 * display name and an enum value for its visibility. The system name is stripped of spaces,
 * brackets and underscores and wrapped as "Source" + name + "Name" or "Visible". Proxy updates,
 * writes and disposal are all passed to both values, which this object owns.
 */
using System.Text;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
    /// <summary>
    /// Encapsulates the building of configuration keys for a source.
    /// </summary>
    internal class SourceConfigurationValue : ISourceConfigurationValue
    {
        private const string kSourcePrefix = "Source";
        private const string kNameKey = "Name";
        private const string kVisibilityKey = "Visible";

        private readonly StringConfigurationValue nameConfigurationValue;
        private readonly EnumConfigurationValue visibilityConfigurationValue;

        public SourceConfigurationValue(string sourceType, string sourceSystemName, IWatchableThread thread, ILog log)
        {
            // Type and system name are set only here, so the built keys always match them.
            SourceType = sourceType;
            SourceSystemName = sourceSystemName;
            string sourceIdentifier = SanitiseSourceSystemName(SourceSystemName);

            // Example: system name "Line In (2)" becomes "LineIn2", giving "SourceLineIn2Name" and
            // "SourceLineIn2Visible".
            var sourceNameKey = kSourcePrefix + sourceIdentifier + kNameKey;
            var sourceVisibilityKey = kSourcePrefix + sourceIdentifier + kVisibilityKey;

            nameConfigurationValue = new StringConfigurationValue(sourceNameKey, thread, log);
            visibilityConfigurationValue = new EnumConfigurationValue(sourceVisibilityKey, thread, log);
        }

        public string SourceType { get; private set; }

        /// <summary>
        /// Not nullable. The system name can never be changed.
        /// </summary>
        public string SourceSystemName { get; private set; }

        public IStringConfigurationValue Name => nameConfigurationValue;

        public IEnumConfigurationValue Visibility => visibilityConfigurationValue;

        public void UpdateProxy(IProxyConfigApp newProxy)
        {
            nameConfigurationValue.UpdateProxy(newProxy);
            visibilityConfigurationValue.UpdateProxy(newProxy);
        }

        public Task<bool> SetName(string newSourceName)
        {
            return nameConfigurationValue.CommitChange(newSourceName);
        }

        public Task<bool> SetVisibility(bool newVisibility)
        {
            // Visibility is stored as 1 for visible and 0 for hidden, the pair
            // EnumConfigurationValue labels "Enabled" and "Disabled".
            var visibleValue = newVisibility ? 1 : 0;
            return visibilityConfigurationValue.CommitChange(visibleValue);
        }

        private string SanitiseSourceSystemName(string systemName)
        {
            var builder = new StringBuilder();
            // Case is kept; names differing only by removed characters, such as "A B" and "AB",
            // map to the same keys. A null name throws when enumerated.
            foreach (char c in systemName)
            {
                switch (c)
                {
                    case ' ':
                    case '(':
                    case ')':
                    case '_':
                        continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                nameConfigurationValue.Dispose();
                visibilityConfigurationValue.Dispose();
            }
        }
    }
}
