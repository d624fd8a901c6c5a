/*
 * Adds no behaviour; the constructor just hands the model to MediaEndpointBrowseViewModel.
 */
namespace Kazoo.Core
{
    public class MyPlaylistsViewModel : MediaEndpointBrowseViewModel
    {
        public MyPlaylistsViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
