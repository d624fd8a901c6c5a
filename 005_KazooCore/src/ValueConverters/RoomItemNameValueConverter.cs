/*
 * Shows the name of the room inside a grouped room item; value is dereferenced directly, so it
 * must not be null.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class RoomItemNameValueConverter : MvxValueConverter<RoomItemInGroup, string>
    {
        protected override string Convert(RoomItemInGroup value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Room.Name;
        }
    }
}
