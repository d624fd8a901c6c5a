/*
 * Turns a time difference into localised relative text such as "a minute ago". Convert reads a
 * playlist's last-modified tag, parses it with DateTime.Parse, and compares it with the local
 * current time. FormatMoment is also called directly by the subtitle converter with a DateTime
 * built from ticks. Counted forms pass the number to string.Format with the localised text as the
 * format, through a text provider cached on first use.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MomentValueConverter : MvxValueConverter<IMediaDatum, String>
    {
        private ILocalisedTextProvider iTextProvider;

        const String kSecondAgo = "moment_seconds_ago";
        const String kMinuteAgo = "moment_a_minute_ago";
        const String kMinutesAgo = "moment_minutes_ago";
        const String kHourAgo = "moment_an_hour_ago";
        const String kHoursAgo = "moment_hours_ago";
        const String kDayAgo = "moment_a_day_ago";
        const String kDaysAgo = "moment_days_ago";
        const String kMonthAgo = "moment_a_month_ago";
        const String kMonthsAgo = "moment_months_ago";
        const String kYearAgo = "moment_a_year_ago";
        const String kYearsAgo = "moment_years_ago";
        
        protected override string Convert(IMediaDatum value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value.Id == null)
                return string.Empty;

            IModel model = Mvx.Resolve<IModel>();
            var availability = value[model.TagManager.Playlist.LastModified];
            if (availability != null)
            {
                // DateTime.Parse uses the current culture and throws on text it cannot read.
                return FormatMoment(DateTime.Now, DateTime.Parse(availability.Value)) ?? string.Empty;
            }

            return string.Empty;
        }

        private ILocalisedTextProvider TextProvider
        {
            get
            {
                iTextProvider = iTextProvider ?? Mvx.Resolve<ILocalisedTextProvider>();
                return iTextProvider;
            }
        }

        internal string FormatMoment( DateTime aNow, DateTime aModified )
        {
            TimeSpan diff = aNow - aModified;

            // Both counts truncate toward zero, so 1.9 days counts as 1; a modified time in the
            // future gives negative values that land in the seconds-ago branch.
            int days = (int) diff.TotalDays;
            int seconds = (int) diff.TotalSeconds;

            if ( seconds < 129600 ) // less than 1 day and 12 hours
            {
                if ( seconds < 45 )
                {
                    return TextProvider.Text( kSecondAgo, "seconds ago" );
                }
                else if (seconds < 90) // 90 seconds to a minute
                {
                    return TextProvider.Text( kMinuteAgo, "a minute ago" );
                }
                else if (seconds < 2700) // 45 minutes to an hour
                {
                    // Example: 600 seconds gives 10 minutes, and 2699 seconds rounds up to 45.
                    return string.Format(TextProvider.Text( kMinutesAgo, "minutes ago" ), Math.Ceiling(((double)seconds) / 60));
                }
                else if (seconds < 5400) // 90 minutes to 2 hours
                {
                    return TextProvider.Text( kHourAgo, "hour ago" );
                }
                else if (seconds < 79200) // 22 hours to a day
                {
                    // Example: 7200 seconds gives 2 hours, and 79199 seconds rounds up to 22.
                    return string.Format(TextProvider.Text( kHoursAgo, "hours ago" ), Math.Ceiling(((double)seconds) / (60 * 60)));
                }
                else if (seconds < 129600) // 1 day and 12 hours to 2 days
                {
                    return TextProvider.Text( kDayAgo, "day ago" );
                }
            }
            
            // This is reached only at 36 hours or more, so 36 hours gives days = 1, the smallest
            // count shown here.
            if ( days < 25 ) // less than 25 days
            {
                return string.Format(TextProvider.Text( kDaysAgo, "days ago" ), days);
            }
            else if ( days < 45 ) // 45 days to a month
            {
                return TextProvider.Text( kMonthAgo, "a month ago" );
            }
            else if ( days < 345 ) // <1 year
            {
                // Months are counted as 30 days rounded up, e.g. 100 days gives 4.
                return string.Format(TextProvider.Text( kMonthsAgo, "months ago" ), Math.Ceiling(((double)days)/30));
            }
            else if ( days < 547 ) // 1 year and 6 months
            {
                return TextProvider.Text( kYearAgo, "a year ago" );
            }

            // Years are counted as 365 days rounded up, e.g. 547 days gives 2.
            return string.Format(TextProvider.Text( kYearsAgo, "years ago" ), Math.Ceiling(((double)days)/365));
        }
    }
}
