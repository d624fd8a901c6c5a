/*
 * Returns a news item's localised message for binding, or an empty string when there is no item.
 */
using System;
using System.Globalization;

using Kazoo.Core.Models.Newsfeed;

using MvvmCross.Platform.Converters;

namespace Kazoo.Core.ValueConverters
{
    public class NewsItemLocalisedMessageValueConverter : MvxValueConverter<IModelNewsItem, String>
    {
        protected override string Convert(IModelNewsItem value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
                return value.LocalisedMessage;
            return string.Empty;
        }
    }
}
