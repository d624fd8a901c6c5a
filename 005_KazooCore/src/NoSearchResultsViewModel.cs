/*
 * Navigable view model that hands the model to its base and reports IsRoot as false; it has no
 * state or commands of its own.
 */
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;

namespace Kazoo.Core
{
    public class NoSearchResultsViewModel : NavigableViewModel<NavigationParameters>
    {
        public NoSearchResultsViewModel(IModel aModel)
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
