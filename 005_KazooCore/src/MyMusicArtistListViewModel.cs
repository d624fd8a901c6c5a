/*
 * Adds nothing to MyMusicArtistViewModel; the constructor only passes the model on.
 */
namespace Kazoo.Core
{
    public class MyMusicArtistListViewModel : MyMusicArtistViewModel
    {
        public MyMusicArtistListViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
