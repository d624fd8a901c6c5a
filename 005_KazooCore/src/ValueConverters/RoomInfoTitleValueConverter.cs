/*
 * Picks the main line for a room: empty when metadata is missing or disabled, the title tag's
 * value when present, otherwise the enabled channel's name, otherwise empty.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class RoomInfoTitleValueConverter : MvxValueConverter<IRoomInfo, string>
    {
        protected override string Convert(IRoomInfo roomInfo, Type targetType, object parameter, CultureInfo culture)
        {
            if (roomInfo == null || roomInfo.Metadata == null || !roomInfo.Metadata.Enabled)
            {
                return string.Empty;
            }

            var tags = Mvx.Resolve<IModel>().TagManager;

            var title = roomInfo.Metadata.Metadata[tags.Audio.Title];

            // Only an absent title tag falls back to the channel name; a present title with an
            // empty value is returned as it is.
            if(title == null)
            {
                // Check for channel name
                if (roomInfo.Channel != null && roomInfo.Channel.Enabled)
                {
                    return roomInfo.Channel.Name;
                }
            }
            else
            {
                return title.Value;
            }

            return string.Empty;
        }
    }
}
