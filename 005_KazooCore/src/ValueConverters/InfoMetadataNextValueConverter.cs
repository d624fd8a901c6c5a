/*
 * Builds a one-line "title - artist" label from info metadata, with tag keys resolved through the
 * model's tag manager; missing or disabled metadata, or a missing title, gives an empty string.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class InfoMetadataNextValueConverter : MvxValueConverter<IInfoMetadata, String>
    {
        protected override string Convert(IInfoMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !value.Enabled)
                return string.Empty;

            ITagManager tagMgr = Mvx.Resolve<IModel>().TagManager;
            var title = value.Metadata[tagMgr.Audio.Title];
            // Artist falls back to album artist, and if both are absent only the title is shown,
            // e.g. "Song" rather than "Song - ".
            var artist = value.Metadata[tagMgr.Audio.Artist] ?? value.Metadata[tagMgr.Audio.AlbumArtist];

            if (title == null)
                return string.Empty;

            if (artist == null)
                return title.Value;

            return $"{title.Value} - {artist.Value}";
        }
    }
}
