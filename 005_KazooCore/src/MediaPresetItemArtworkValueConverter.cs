/*
 * Turns a media preset item into the string value of its artwork metadata for binding. It returns
 * null when the item is null or neither artwork tag has a value.
 */
using MvvmCross.Platform.Converters;
using MvvmCross.Platform;
using System;
using System.Globalization;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MediaPresetItemArtworkValueConverter : MvxValueConverter<IMediaPresetItem, string>
    {
        protected override string Convert(IMediaPresetItem value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            var tags = Mvx.Resolve<IModel>().TagManager;
            // Audio artwork takes priority. Container artwork is used only when the audio lookup
            // gives null.
            var val = value.Metadata[tags.Audio.Artwork] ?? value.Metadata[tags.Container.Artwork];

            if (val != null)
                return val.Value;

            return null;
        }
    }
}
