/*
 * Adds nothing to MyMusicArtistViewModel; the constructor only forwards the model.
 */
namespace Kazoo.Core
{
    public class MyMusicArtistGridViewModel : MyMusicArtistViewModel
    {
        public MyMusicArtistGridViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
