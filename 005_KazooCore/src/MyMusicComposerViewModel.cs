/*
 * Supplies the biography lookup name for MyMusicBiographyViewModel: the datum's Composer tag value
 * when it has one, otherwise its container Title.
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MyMusicComposerViewModel : MyMusicBiographyViewModel
    {
        public MyMusicComposerViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override string GetBiographyName(IMediaDatum aMediaDatum)
        {
            // Reads iDatum rather than aMediaDatum; the base passes iDatum, so the two agree.
            if (iDatum[iModel.TagManager.Audio.Composer] != null)
            {
                return iDatum[iModel.TagManager.Audio.Composer].Value;
            }

            return iDatum[iModel.TagManager.Container.Title].Value;
        }
    }
}
