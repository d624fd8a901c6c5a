/*
 * Turns a media preset item into display text for binding, using the first title-like metadata
 * value found.
 */
using MvvmCross.Platform.Converters;
using MvvmCross.Platform;
using System;
using System.Globalization;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MediaPresetItemTitleValueConverter : MvxValueConverter<MediaPresetItem, String>
    {
        protected override string Convert(MediaPresetItem value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null item shows an ellipsis placeholder. An item with none of the tags below gets
            // an empty string instead.
            if (value == null)
                return "...";

            var tags = Mvx.Resolve<IModel>().TagManager;
            // The first non-null value wins, in the order track title, album title, artist,
            // container title. For example, an item with only an artist shows the artist.
            var val = value.Metadata[tags.Audio.Title] ??
                      value.Metadata[tags.Audio.AlbumTitle] ??
                      value.Metadata[tags.Audio.Artist] ??
                      value.Metadata[tags.Container.Title];

            if (val != null)
                return val.Value;

            return string.Empty;
        }
    }
}
