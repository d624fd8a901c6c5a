/*
 * Reads a preset's shuffle tag as a bool and reuses that result three ways: as the flag itself, as
 * its inverse, and as a choice between two image names given at construction. A missing preset or
 * a missing tag counts as not shuffled.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class PinShuffleButtonValueConverter : MvxValueConverter<IMediaPreset, string>
    {
        private readonly string onImage;
        private readonly string offImage;
        private readonly PinShuffleIndicatorValueConverter converter;

        public PinShuffleButtonValueConverter(string onImage, string offImage)
        {
            this.onImage = onImage;
            this.offImage = offImage;
            this.converter = new PinShuffleIndicatorValueConverter();
        }

        protected override string Convert(IMediaPreset value, Type targetType, object parameter, CultureInfo culture)
        {
            // The public Convert of the indicator converter returns object, hence the cast to
            // bool.
            return (bool)converter.Convert(value, targetType, parameter, culture) ? onImage : offImage;
        }
    }

    public class PinShuffleIndicatorValueConverter : MvxValueConverter<IMediaPreset, bool>
    {
        /// <summary>
        /// Static, so every instance shares one TagManager.
        /// </summary>
        static readonly ITagManager tagManager = new TagManager();

        protected override bool Convert(IMediaPreset value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return false;

            if (value[tagManager.Pins.Shuffle] == null)
                return false;

            // bool.Parse accepts "True" or "False" in any letter case, with surrounding spaces,
            // and throws FormatException on any other text.
            return bool.Parse(value[tagManager.Pins.Shuffle].Value);
        }
    }

    public class InvertedPinShuffleIndicatorValueConverter : MvxValueConverter<IMediaPreset, bool>
    {
        static readonly PinShuffleIndicatorValueConverter converter = new PinShuffleIndicatorValueConverter();

        protected override bool Convert(IMediaPreset value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)converter.Convert(value, targetType, parameter, culture);
        }
    }
}
