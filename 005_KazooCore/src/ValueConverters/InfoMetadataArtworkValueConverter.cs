/*
 * Reads the artwork tag value from info metadata, using the tag manager of the model resolved from
 * MvvmCross; missing or disabled metadata gives null.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class InfoMetadataArtworkValueConverter : MvxValueConverter<IInfoMetadata, String>
    {
        protected override string Convert(IInfoMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !value.Enabled)
                return null;

            ITagManager tagMgr = Mvx.Resolve<IModel>().TagManager;
            // A missing artwork entry also yields null through the null-conditional access.
            return value.Metadata[tagMgr.Audio.Artwork]?.Value;
        }
    }
}
