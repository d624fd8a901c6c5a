/*
 * Adds nothing to MediaEndpointBrowseViewModel; construction only forwards the model.
 */
namespace Kazoo.Core
{
    public class MyMusicViewModel : MediaEndpointBrowseViewModel
    {
        public MyMusicViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
