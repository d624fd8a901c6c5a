/*
 * Picks a display title from metatext and returns empty text when the metatext is missing or
 * disabled.
 */
using System;
using System.Globalization;

using MvvmCross.Platform;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class InfoMetatextTitleValueConverter : MvxValueConverter<IInfoMetatext,String>
    {
        protected override string Convert(IInfoMetatext value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !value.Enabled)
                return string.Empty;

            ITagManager tagMgr = Mvx.Resolve<IModel>().TagManager;
            // Tries title, album title, artist, then container title in order; the first tag
            // present wins, and if none is present the result is empty.
            return (value.Metatext[tagMgr.Audio.Title]
                ?? value.Metatext[tagMgr.Audio.AlbumTitle]
                ?? value.Metatext[tagMgr.Audio.Artist]
                ?? value.Metatext[tagMgr.Container.Title])?.Value
                ?? string.Empty;
        }
    }
}
