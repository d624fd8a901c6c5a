/*
 * Holds a text setting on top of ConfigurationValueBase<string>, with length limits taken from the
 * device's metadata. When a proxy is set, the entry for SettingKey is fetched in the background,
 * its reboot flag is passed up and its minimum and maximum length become the current bounds.
 * Bounds are stored at once for Validate and pushed to the LengthBounds watchable on the watchable
 * thread.
 */
using ohLog;
using CyreTro.Os.App;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace teldaBex.DeviceConfiguration.ConfigurationValues
{
    internal class StringConfigurationValue : ConfigurationValueBase<string>, IStringConfigurationValue
    {
        private const string kDefaultValue = "";
        private readonly Watchable<IStringBounds> watchableBounds;
        /// <summary>
        /// Null until metadata arrives; while null, Validate only rejects blank text, though
        /// LengthBounds already shows the default 0 to int.MaxValue.
        /// </summary>
        private IStringBounds currentBounds;

        public StringConfigurationValue(string id, IWatchableThread thread, ILog log)
            : base(id, thread, log, kDefaultValue)
        {
            watchableBounds = new Watchable<IStringBounds>(thread, "Bounds", new StringBounds());
        }

        /// <summary>
        /// A watchable value that represents the minimum and maximum length allowed for that value.
        /// If the value is not set or is null, then it means there are no limits set.
        /// </summary>
        public IWatchable<IStringBounds> LengthBounds => watchableBounds;

        protected override void OnProxyUpdated(IProxyConfigApp newProxy)
        {
            if (newProxy != null)
            {
                // Runs only when GetKeys completed; a missing entry is logged and keeps the
                // current bounds, and more than one matching entry throws inside the continuation.
                GetKeys().ContinueWith(t =>
                    {
                        IConfigurationKeyValue keyValue = t.Result
                            .SingleOrDefault(x => x.Key == SettingKey);

                        if (keyValue == null)
                        {
                            log.With(nameof(StringConfigurationValue), $"OnProxyUpdated~{SettingKey}")
                                .Write("Proxy returned no information for the given key...");
                            return;
                        }

                        UpdateRequiresReboot(keyValue.RequiresReboot);

                        var bounds = new StringBounds()
                        {
                            MinLength = keyValue.StringValueMetadata.MinLength,
                            MaxLength = keyValue.StringValueMetadata.MaxLength
                        };
                        UpdateBounds(bounds);
                    },
                    CancellationToken,
                    TaskContinuationOptions.OnlyOnRanToCompletion,
                    TaskScheduler.Default);
            }
        }

        protected override bool Validate(string newValue)
        {
            // Blank text is always rejected, whatever the bounds. Example: with bounds 1 to 10,
            // "Kitchen" (7 characters) passes, "   " fails, and an 11-character name fails.
            if (string.IsNullOrWhiteSpace(newValue))
            {
                return false;
            }

            if (currentBounds != null && newValue.Length < currentBounds.MinLength)
            {
                return false;
            }

            if (currentBounds != null && newValue.Length > currentBounds.MaxLength)
            {
                return false;
            }

            return true;
        }

        protected override string ParseValue(string value)
        {
            // Text is taken as it is, so null stays null.
            return value;
        }

        protected override bool DiffValues(string currentValue, string newValue)
        {
            return currentValue != newValue;
        }

        private void UpdateBounds(IStringBounds newBounds)
        {
            // Stored at once on the calling thread so Validate sees the new limits, while the
            // watchable update is queued to the watchable thread through ScheduleWhenNotDisposed
            // with the base's disposeHandler.
            currentBounds = newBounds;
            thread.ScheduleWhenNotDisposed(disposeHandler, () => watchableBounds.Update(newBounds));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The bounds watchable is disposed before the base class cleans up.
                watchableBounds.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
