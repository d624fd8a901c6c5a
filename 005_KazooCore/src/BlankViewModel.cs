using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// Placeholder view model to use when navigating to nodes that are does not yet have a dedicated view model.
    /// </summary>
    public class BlankViewModel : NavigableViewModel<NavigationParameters>
    {
        public BlankViewModel()
        {

        }

        /// <summary>
        /// Not a root screen, so the placeholder sits inside the navigation stack and can be
        /// navigated back from.
        /// </summary>
        public override bool IsRoot { get { return false; } }
    }
}
