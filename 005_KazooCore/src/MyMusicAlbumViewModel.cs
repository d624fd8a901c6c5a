/*
 * Adds no behaviour of its own; the constructor only forwards the model to
 * MediaEndpointBrowseViewModel.
 */
namespace Kazoo.Core
{
    public class MyMusicAlbumViewModel : MediaEndpointBrowseViewModel
    {
        public MyMusicAlbumViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
