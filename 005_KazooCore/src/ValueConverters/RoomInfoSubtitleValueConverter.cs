/*
 * Picks the secondary line for a room: a non-empty metatext title when metatext is enabled,
 * otherwise the artist from metadata, otherwise empty. Missing metadata does not stop the lookup,
 * so metatext alone can still supply a subtitle.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class RoomInfoSubtitleValueConverter : MvxValueConverter<IRoomInfo, string>
    {
        protected override string Convert(IRoomInfo value, Type targetType, object parameter, CultureInfo culture)
        {
            // && binds tighter than ||, so this reads as: value is null, or metadata exists and is
            // disabled.
            if (value == null || value.Metadata != null && !value.Metadata.Enabled)
            {
                return string.Empty;
            }

            var tags = Mvx.Resolve<IModel>().TagManager;

            if (value.Metatext != null && value.Metatext.Enabled)
            {
                var metaTitle = value.Metatext.Metatext[tags.Audio.Title];
                if (metaTitle != null && !string.IsNullOrEmpty(metaTitle.Value))
                {
                    return metaTitle.Value;
                }
            }

            if (value.Metadata != null)
            {
                var artist = value.Metadata.Metadata[tags.Audio.Artist];

                if(artist != null)
                {
                    return artist.Value;
                }

                return string.Empty;
            }

            return string.Empty;
        }
    }
}
