/*
 * Shows a preset's pin title when that tag exists and otherwise defers to the general media title
 * converter.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class PinTitleValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        private readonly ITagManager tagManager;
        private readonly MediaMetadataTitleValueConverter fallbackValueConverter;

        /// <summary>
        /// Chains with null, so a fresh TagManager is created.
        /// </summary>
        public PinTitleValueConverter() : this(null){}

        /// <summary>
        /// A passed tag manager sets the tags used for the pin title lookup only; the fallback
        /// converter always uses its own.
        /// </summary>
        public PinTitleValueConverter(ITagManager tagManager = null)
        {
            this.tagManager = tagManager ?? new TagManager();
            this.fallbackValueConverter = new MediaMetadataTitleValueConverter();
        }

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return "...";

            var item = value[tagManager.Pins.Title];
            if (item != null)
                return item.Value;

            return fallbackValueConverter.Convert(value, targetType, parameter, culture) as string;
        }
    }
}
