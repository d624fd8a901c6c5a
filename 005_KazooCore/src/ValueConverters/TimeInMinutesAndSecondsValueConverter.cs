/*
 * Formats a duration in seconds as m:ss, or as h:mm:ss from one hour up; minutes are not
 * zero-padded under an hour. Example: 75 gives "1:15" and 3725 gives "1:02:05".
 */
using System;
using System.Globalization;
using MvvmCross.Platform.Converters;

namespace Kazoo.Core.ValueConverters
{
    public class TimeInMinutesAndSecondsValueConverter : MvxValueConverter<uint, string>
    {
        protected override string Convert(uint value, Type targetType, object parameter, CultureInfo culture)
        {
            var span = TimeSpan.FromSeconds(value);

            if(span.Hours > 0)
            {
                return string.Format("{0}:{1:D2}:{2:D2}", span.Hours, span.Minutes, span.Seconds);
            }
            return string.Format("{0}:{1:D2}", span.Minutes, span.Seconds);
        }
    }
}
