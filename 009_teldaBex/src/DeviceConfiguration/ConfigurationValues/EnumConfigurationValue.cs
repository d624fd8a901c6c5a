/*
 * Holds an integer setting whose legal values come from the device's enum metadata, building on
 * ConfigurationValueBase<int>. When a proxy is set, the metadata for SettingKey is fetched in the
 * background, the reboot flag is passed up and the allowed values are turned into a
 * number-to-label map. That map is stored at once for Validate and pushed to the AllowedValues
 * watchable on the watchable thread. Until it arrives, Validate rejects every value.
 */
using System.Collections.Generic;
using ohLog;
using CyreTro.Os.App;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
    internal class EnumConfigurationValue : ConfigurationValueBase<int>, IEnumConfigurationValue
    {
        /// <summary>
        /// Used when the stored text is empty or does not parse.
        /// </summary>
        private const int kDefaultValue = 0;
        private readonly Watchable<IReadOnlyDictionary<int, string>> watchableAllowedValues;
        /// <summary>
        /// Read by Validate; null until the first metadata fetch completes, while the watchable
        /// starts from an empty map.
        /// </summary>
        private IReadOnlyDictionary<int, string> currentAllowedValues;

        public EnumConfigurationValue(string id, IWatchableThread thread, ILog log)
            : base(id, thread, log, kDefaultValue)
        {
            watchableAllowedValues = new Watchable<IReadOnlyDictionary<int, string>>(thread,
                                                                                     "AllowedValues",
                                                                                     new Dictionary<int, string>());
        }

        public IWatchable<IReadOnlyDictionary<int, string>> AllowedValues => watchableAllowedValues;

        protected override void OnProxyUpdated(IProxyConfigApp newProxy)
        {
            if (newProxy != null)
            {
                // Runs only if GetKeys completed; the result must hold at most one entry with this
                // key, as more than one makes SingleOrDefault throw inside the continuation. A
                // missing entry is logged and leaves the allowed values unchanged.
                GetKeys().ContinueWith(t =>
                    {
                        IConfigurationKeyValue keyValue = t.Result
                            .SingleOrDefault(x => x.Key == SettingKey);

                        if (keyValue == null)
                        {
                            log.With(nameof(EnumConfigurationValue), $"OnProxyUpdated~{SettingKey}")
                                .Write("Proxy returned no information for the given key...");
                            return;
                        }

                        UpdateRequiresReboot(keyValue.RequiresReboot);

                        IReadOnlyDictionary<int, string> allowedValues = GenerateAllowedValues(keyValue.EnumValueMetadata);
                        UpdateAllowedValues(allowedValues);
                    },
                    CancellationToken,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    TaskScheduler.Default);
            }
        }

        protected override bool Validate(int newValue)
        {
            // Example: with allowed values {0, 1}, 1 passes and 2 fails.
            return currentAllowedValues != null && currentAllowedValues.ContainsKey(newValue);
        }

        protected override int ParseValue(string value)
        {
            var result = kDefaultValue;
            // Null or empty text gives 0 without a log; text such as "abc" fails TryParse, which
            // also sets result to 0, and is logged.
            if (!string.IsNullOrEmpty(value) && !int.TryParse(value, out result))
            {
                log.With(nameof(EnumConfigurationValue), nameof(ParseValue))
                   .Write($"Failed to parse '{value}' into an integer");
            }
            return result;
        }

        protected override bool DiffValues(int currentValue, int newValue)
        {
            return currentValue != newValue;
        }

        private IReadOnlyDictionary<int, string> GenerateAllowedValues(IEnumValueMetadata enumMetadata)
        {
            var mapping = new Dictionary<int, string>();
            // Exactly the values 0 and 1 are labelled "Disabled" and "Enabled"; any other set,
            // e.g. {0, 1, 2}, gets "Option: 0", "Option: 1", "Option: 2". A repeated value makes
            // Add throw, e.g. {0, 0} falls to the else branch and fails on the second 0.
            IEnumerable<int> values = enumMetadata.Values;

            // In the case the current values could be "Disabled" or "Enabled"
            if (values.Count() == 2 &&
                values.Contains(0) &&
                values.Contains(1))
            {
                mapping.Add(0, "Disabled");
                mapping.Add(1, "Enabled");
            }
            // Otherwise we don't know what that value is, but it's in the allowed list
            else
            {
                for (var i = 0; i < values.Count(); i++)
                {
                    int key = values.ElementAt(i);
                    var val = $"Option: {key}";
                    mapping.Add(key, val);
                }
            }

            return mapping;
        }

        private void UpdateAllowedValues(IReadOnlyDictionary<int, string> newAllowedValues)
        {
            // Stored at once on the calling thread so Validate sees the new set, while the
            // watchable update is queued to the watchable thread through ScheduleWhenNotDisposed
            // with the base's disposeHandler.
            currentAllowedValues = newAllowedValues;
            thread.ScheduleWhenNotDisposed(disposeHandler, () => watchableAllowedValues.Update(newAllowedValues));
        }

        protected override void Dispose(bool disposing)
        {
            // The allowed-values watchable is disposed before the base class cleans up.
            if (disposing)
            {
                watchableAllowedValues.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
