/*
 * Formats a media endpoint's name for display and appends a localised "unavailable" note when the
 * endpoint is not available.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaEndpointValueConverter : MvxValueConverter<MediaEndpointItem, String>
    {
        /// <summary>
        /// Cached text provider, resolved on first use by the TextProvider property.
        /// </summary>
        private ILocalisedTextProvider iTextProvider;
        const string kMediaServerUnavailable = "media_server_unavailable";

        protected override string Convert(MediaEndpointItem value, Type targetType, object parameter, CultureInfo culture)
        {
            // With the default text, an unavailable endpoint named Den shows "Den (Media server
            // unavailable)"; a null value throws here.
            if( !value.Available )
            {
                return $"{value.Name} ({TextProvider.Text( kMediaServerUnavailable, "Media server unavailable" )})"; 
            }

            return value.Name;
        }

        private ILocalisedTextProvider TextProvider
        {
            get
            {
                iTextProvider = iTextProvider ?? Mvx.Resolve<ILocalisedTextProvider>();
                return iTextProvider;
            }
        }
    }
}
