/*
 * A browse view model that only passes the model to its base class.
 */
namespace Kazoo.Core
{
    public class SimpleHeaderWithArtworkTrackViewModel
        : MediaEndpointBrowseViewModel
    {
        public SimpleHeaderWithArtworkTrackViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
