/*
 * Supplies the biography lookup name for MyMusicBiographyViewModel: the datum's Artist tag value
 * when it has one, otherwise its container Title.
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MyMusicArtistViewModel : MyMusicBiographyViewModel
    {
        public MyMusicArtistViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override string GetBiographyName(IMediaDatum aMediaDatum)
        {
            // Reads iDatum rather than aMediaDatum; the base passes iDatum in, so both are the
            // same datum.
            if (iDatum[iModel.TagManager.Audio.Artist] != null)
            {
                return iDatum[iModel.TagManager.Audio.Artist].Value;
            }

            return iDatum[iModel.TagManager.Container.Title].Value;
        }
    }
}
