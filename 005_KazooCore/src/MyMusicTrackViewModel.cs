/*
 * Adds no behaviour; its constructor only forwards the model to MediaEndpointBrowseViewModel.
 */
namespace Kazoo.Core
{
    public class MyMusicTrackViewModel : MediaEndpointBrowseViewModel
    {
        public MyMusicTrackViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
