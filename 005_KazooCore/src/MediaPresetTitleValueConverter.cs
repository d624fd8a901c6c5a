/*
 * Picks a display title for a media preset, looking up the model's tag definitions on each call
 * and trying tags in a fixed order.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MediaPresetTitleValueConverter : MvxValueConverter<IMediaPreset, string>
    {
        protected override string Convert(IMediaPreset value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                // A missing preset shows the ellipsis placeholder, while a preset with none of the
                // tags shows an empty string.
                return "...";
            }

            IModel model = Mvx.Resolve<Kazoo.Core.IModel>();
            var metadata = value;
            // The order is track title, album title, artist, then container title, so a preset
            // holding only an artist shows the artist.
            IMediaValue title = metadata[model.TagManager.Audio.Title]
                                ?? metadata[model.TagManager.Audio.AlbumTitle]
                                ?? metadata[model.TagManager.Audio.Artist]
                                ?? metadata[model.TagManager.Container.Title];
            return title != null ? title.Value : string.Empty;
        }
    }
}
