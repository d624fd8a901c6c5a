/*
 * A browse view model that only forwards the model to its base.
 */
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class SimpleHeaderTrackViewModel
        : MediaEndpointBrowseViewModel
    {
        public SimpleHeaderTrackViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
