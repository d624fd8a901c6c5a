/*
 * Returns the raw track tag value of a media item as text, without parsing or formatting, or an
 * empty string when the item or the tag is missing.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaMetadataTrackNumberValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            var item = value[tm.Audio.Track];
            if (item != null)
                return item.Value;

            return string.Empty;
        }
    }
}
