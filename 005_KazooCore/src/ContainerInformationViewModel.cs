/*
 * Information view model that adds nothing to its base and only passes the model through.
 */
using Kazoo.Core.ViewModels.Types;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class ContainerInformationViewModel : InformationViewModel
    {
        public ContainerInformationViewModel(IModel aModel) : base(aModel)
        {

        }
    }
}
