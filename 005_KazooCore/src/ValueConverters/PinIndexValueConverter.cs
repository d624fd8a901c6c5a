using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class PinIndexValueConverter : MvxValueConverter<IMediaPreset,String>
    {
        protected override string Convert(IMediaPreset preset, Type targetType, object parameter, CultureInfo culture)
        {
            int indexOffset = 0;
            // An optional int parameter shifts the shown index, e.g. index 1 with offset 1 shows
            // "0". A null preset shows an empty string.
            if (preset == null)
                return string.Empty;
            if (parameter is int)
                indexOffset = (int)parameter;
            return (preset.Index - indexOffset).ToString();
        }
    }
}
