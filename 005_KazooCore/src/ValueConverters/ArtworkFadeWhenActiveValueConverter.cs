/*
 * Maps a bool to an alpha value for artwork: true gives the faded 0.15 and false gives full
 * opacity 1.0.
 */
using System;
using System.Globalization;

using MvvmCross.Platform.Converters;

namespace Kazoo.Core.ValueConverters
{
    public class ArtworkFadeWhenActiveValueConverter : MvxValueConverter<bool, float>
    {
        private const float kFadeAlpha = 0.15f;
        private const float kShowAlpha = 1.0f;

        /// <summary>
        /// The fourth argument is the binding's converter parameter, and it is ignored here.
        /// </summary>
        protected override float Convert(bool aActive, Type targetType, object aBuffering, CultureInfo culture)
        {
            return aActive ? kFadeAlpha : kShowAlpha;
        }
    }
}
