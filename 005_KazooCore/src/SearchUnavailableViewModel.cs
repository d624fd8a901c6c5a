/*
 * A navigable view model with no logic beyond its constructor, reporting itself as not a root
 * view.
 */
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class SearchUnavailableViewModel : NavigableViewModel<NavigationParameters>
    {
        public SearchUnavailableViewModel(Kazoo.Core.IModel aModel) : base(aModel)
        {
        }

        public override bool IsRoot
        {
            get { return false; }
        }
    }
}
