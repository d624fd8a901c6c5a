/*
 * Track information view model that adds nothing to its base and only passes the model through.
 */
namespace Kazoo.Core
{
    using MvvmCross.Platform;

    using Kazoo.Core.Models;

    public class TrackInformationViewModel : InformationViewModel
    {
        public TrackInformationViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
