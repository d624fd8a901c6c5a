/*
 * Chooses one of two localised update prompts from a bool, passing each key to the text provider
 * together with its English default text.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class KonfigMessageValueConverter : MvxValueConverter<bool, string>
    {
        protected override string Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            ILocalisedTextProvider textProvider = Mvx.Resolve<ILocalisedTextProvider>();

            // False selects the prompt to update systems with Konfig first; true selects the
            // message that none of the discovered systems support update checking here.
            if (!value)
                return textProvider.Text("device_updates_pre_davaar_80_konfig_prompt", "Please use Konfig on your Mac or PC to update your systems. \n\nAfter this update has taken place, supported systems will be updatable from here.");
            return textProvider.Text("device_updates_all_systems_unsupported_konfig_prompt", "The discovered systems do not support update checking via Kazoo. \n\nPlease use Konfig on your Mac or PC to check for updates for these systems.");
        }
    }
}
