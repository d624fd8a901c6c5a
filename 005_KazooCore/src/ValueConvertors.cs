/*
 * Two MvvmCross value converters that substitute the binding parameter as fallback display text.
 */
using System;
using System.Globalization;

using CyreTro.Os.App;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

namespace Kazoo.Core
{
    public class ClearStringValueConverter : MvxValueConverter<bool, string>
    {
        protected override string Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            // False shows the parameter's text and true shows an empty string.
            if (!value)
                return parameter.ToString();
            return string.Empty;
        }
    }

    public class NullableValueConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value or one whose text is empty is replaced by the parameter; anything else
            // passes through.
            if (string.IsNullOrEmpty(value?.ToString()))
                return parameter;
            return value;
        }
    }
}
