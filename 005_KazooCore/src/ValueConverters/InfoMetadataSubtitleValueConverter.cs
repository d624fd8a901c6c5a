/*
 * Two converters pick subtitle text from info metadata. The first prefers a title from an enabled
 * metatext passed as the binding parameter and otherwise uses the artist; the second shows the
 * album.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class InfoMetadataSubtitleValueConverter : MvxValueConverter<IInfoMetadata, String>
    {
        protected override string Convert(IInfoMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !value.Enabled)
                return string.Empty;

            ITagManager tagMgr = Mvx.Resolve<IModel>().TagManager;

            // A parameter that is not an IInfoMetatext, is disabled or has no title falls through
            // to the artist tag.
            if (parameter != null)
            {
                IInfoMetatext meta = parameter as IInfoMetatext;
                if (meta != null && meta.Enabled)
                {
                    IMediaValue title = meta.Metatext[tagMgr.Audio.Title];
                    if (title != null)
                        return title.Value;
                }
            }

            return value.Metadata[tagMgr.Audio.Artist]?.Value ?? string.Empty;
        }
    }

    public class InfoMetadataSubtitle2ValueConverter : MvxValueConverter<IInfoMetadata, String>
    {
        protected override string Convert(IInfoMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unlike the first converter, this one does not check Enabled, only that the metadata
            // collection is present.
            if (value == null || value.Metadata == null)
                return string.Empty;

            ITagManager tagMgr = Mvx.Resolve<IModel>().TagManager;
            return value.Metadata[tagMgr.Audio.Album]?.Value ?? string.Empty;
        }
    }
}
