/*
 * Turns a media preset into its artwork string for bindings, looking up the model's tag
 * definitions on each call.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MediaPresetArtworkValueConverter : MvxValueConverter<IMediaPreset, string>
    {
        protected override string Convert(IMediaPreset value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            IModel model = Mvx.Resolve<Kazoo.Core.IModel>();
            var metadata = value;
            // The audio artwork tag wins, the container artwork tag is read only when it is
            // absent, and null comes back when neither exists.
            IMediaValue art = metadata[model.TagManager.Audio.Artwork]
                              ?? metadata[model.TagManager.Container.Artwork];
            return art != null ? art.Value : null;
        }
    }
}
