/*
 * Picks a subtitle for a media item. It first tries a relative time built from the availability
 * tag, and otherwise uses the first present of artist, album artist, composer, track or
 * description. For artist items, a subtitle equal to the title is suppressed.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaMetadataSubtitleValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            if (value[tm.Audio.Availability] != null)
            {
                MomentValueConverter monConv = new MomentValueConverter();
                long tmpLong;
                // The availability text is parsed as a long and used as DateTime ticks;
                // non-numeric text falls through to the tag chain below.
                if (long.TryParse(value[tm.Audio.Availability].Value, out tmpLong))
                {
                    var fmtDate = new DateTime(tmpLong);
                    return monConv.FormatMoment(DateTime.Now, fmtDate);
                }
            }

            var item = value[tm.Audio.Artist] ?? value[tm.Audio.AlbumArtist] ?? value[tm.Audio.Composer] ??
                value[tm.Audio.Track] ?? value[tm.Audio.Description];
            if (item == null)
                return string.Empty;

            // Suppress subtitle for artists when the subtitle is the same as the title.
            if (value is IMediaDatum && tm.IsArtist((value as IMediaDatum)))
            {
                // Reuses the title converter so the comparison sees the same fallback chain that
                // converter applies.
                MediaMetadataTitleValueConverter converter = new MediaMetadataTitleValueConverter();
                String title = converter.Convert(value, targetType, parameter, culture) as String;

                if (title == item.Value)
                    return string.Empty;
            }

            return item.Value;
        }
    }
}
