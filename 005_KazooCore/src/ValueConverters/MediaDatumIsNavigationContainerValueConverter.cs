/*
 * Reports whether a media item is expandable by delegating to the tag manager of the model
 * resolved from the MvvmCross container.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaDatumIsNavigationContainerValueConverter : MvxValueConverter<IMediaDatum, bool>
    {
        protected override bool Convert(IMediaDatum value, Type targetType, object parameter, CultureInfo culture)
        {
            return Mvx.Resolve<IModel>().TagManager.IsExpandable(value);
        }
    }
}
