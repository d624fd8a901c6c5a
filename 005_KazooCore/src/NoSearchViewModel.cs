/*
 * Like the no-results view model, it only forwards the model to its base and reports IsRoot as
 * false, adding nothing else.
 */
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;

namespace Kazoo.Core
{
    public class NoSearchViewModel : NavigableViewModel<NavigationParameters>
    {
        public NoSearchViewModel(IModel aModel)
            : base(aModel)
        {
        }

        public override bool IsRoot
        {
            get
            {
                return false;
            }
        }
    }
}
