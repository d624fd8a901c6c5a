/*
 * Builds the text shown for a pending firmware version by putting a localised prefix in front of
 * it, and resolves the text provider from the container when the caller passes none.
 */
using System;
using System.Globalization;
using MvvmCross.Core.Platform;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;

namespace Kazoo.Core.Configuration.DeviceUpdates.ValueConverters
{
    public class NewFirmwareValueConverter : MvxValueConverter<string, string>
    {
        internal const string kUnknown = "Unknown";

        private readonly string messagePrefix;

        public NewFirmwareValueConverter() : this(null)
        {
        }

        public NewFirmwareValueConverter(ILocalisedTextProvider textProvider)
        {
            ILocalisedTextProvider provider = textProvider ?? Mvx.Resolve<ILocalisedTextProvider>();
            messagePrefix = provider.Text("DeviceUpdates.NewFirmware.Available", "New firmware available");
        }

        protected override string Convert(string value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or empty version shows kUnknown, so with the default prefix "" becomes "New
            // firmware available: Unknown" and "4.2" becomes "New firmware available: 4.2".
            var firmware = string.IsNullOrEmpty(value) ? kUnknown : value;
            return messagePrefix + ": " + firmware;
        }
    }
}
