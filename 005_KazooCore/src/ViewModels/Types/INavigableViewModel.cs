using MvvmCross.Core.ViewModels;
using Kazoo.Core.Models;

namespace Kazoo.Core.ViewModels.Types
{
    /// <summary>
    /// A view model reached through the NavigationController: it is shown with its parameters and
    /// keeps its place in the view-state tree by their Id.
    /// </summary>
    public interface INavigableViewModel : IMvxViewModel
    {
        INavigationParameters Parameters { get; set; }
        bool IsRoot { get; }
        void Init(string aSerializedNavigationParameters);
        void Initialise();
        void Close();
    }

    /// <summary>
    /// While suspended a view model holds back its property change notices until Resume.
    /// </summary>
    public interface ISuspendableViewModel
    {
        bool IsSuspended { get; }
        void Suspend();
        void Resume();
    }

    /// <summary>
    /// Marks a view model that is shown over the main frame rather than pushed on it.
    /// </summary>
    public interface IModalViewModel
    {
    }
}
