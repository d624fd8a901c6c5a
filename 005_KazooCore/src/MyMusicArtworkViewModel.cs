/*
 * Adds no behaviour; construction simply hands the model to MediaEndpointBrowseViewModel.
 */
namespace Kazoo.Core
{
    public class MyMusicArtworkViewModel : MediaEndpointBrowseViewModel
    {
        public MyMusicArtworkViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
