/*
 * Chooses a title from media metadata by trying audio title, album title, playlist title, artist
 * and container title in that order; null metadata shows "..." and no match shows empty text.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaMetadataTitleValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "...";

            var item = value[tm.Audio.Title] ?? value[tm.Audio.AlbumTitle] ?? value[tm.Playlist.Title] ?? value[tm.Audio.Artist] ?? value[tm.Container.Title];
            if (item != null)
                return item.Value;

            return string.Empty;
        }
    }
}
