/*
 * Returns the album name for a media item, preferring the album title tag over the album tag, and
 * gives an empty string when the item or both tags are missing.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaMetadataAlbumValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            var item = value[tm.Audio.AlbumTitle] ?? value[tm.Audio.Album];
            if (item == null)
                return string.Empty;

            return item.Value;
        }
    }
}
