/*
 * MvvmCross converter that turns a uint volume into its decimal text for binding; it overrides
 * only Convert, not ConvertBack.
 */
using System;

using MvvmCross.Platform.Converters;

using System.Globalization;

namespace Kazoo.Core
{
    public class VolumeValueConverter : MvxValueConverter<uint, string>
    {
        protected override string Convert(uint value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString();
        }
    }
}
