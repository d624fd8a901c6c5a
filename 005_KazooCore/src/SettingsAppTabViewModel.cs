/*
 * Exposes the app settings held on the model's settings store to the settings tab, writing each
 * change straight through to the store and raising its change notice. Beta updates depend on the
 * model having an updater, and two commands open the ticket request and registration view models.
 */
using System.Windows.Input;
using MvvmCross.Core.ViewModels;

namespace Kazoo.Core
{
    /// <summary>
    /// The app settings tab: screen lock, browse view, beta updates and verbose logging; it opens
    /// the support ticket and product registration pages.
    /// </summary>
    public class SettingsAppTabViewModel : SettingsTabViewModel
    {
        public SettingsAppTabViewModel(IModel aModel)
            : base(aModel)
        {
        }

        public EAutoLock AutoLock
        {
            get { return iModel.Settings.AutoLock; }
            // The notice is raised on every set, even when the value is unchanged.
            set { iModel.Settings.AutoLock = value; RaisePropertyChanged(() => AutoLock); }
        }

        public EBrowseView BrowseView
        {
            get { return iModel.Settings.BrowseView; }
            set { iModel.Settings.BrowseView = value; RaisePropertyChanged(() => BrowseView); }
        }

        public bool VerboseLogging
        {
            get { return iModel.Settings.VerboseLogging; }
            set { iModel.Settings.VerboseLogging = value; RaisePropertyChanged(() => VerboseLogging); }
        }

        /// <summary>
        /// Only offered where the app updates itself.
        /// </summary>
        public bool CanUpdate => iModel.AutoUpdate != null;

        public bool BetaUpdates
        {
            // With no updater this reads false, so the switch shows off.
            get { return iModel.AutoUpdate != null && iModel.AutoUpdate.BetaUpdates.Value; }
            set
            {
                // With no updater the new value is dropped. Otherwise the change is raised only
                // when Set returns true.
                if (iModel.AutoUpdate != null && iModel.AutoUpdate.BetaUpdates.Set(value))
                {
                    RaisePropertyChanged(() => BetaUpdates);
                }
            }
        }

        /// <summary>
        /// Each read builds a new command.
        /// </summary>
        public ICommand CommandRequestTicket => new MvxCommand(() => ShowViewModel<RequestTicketViewModel>());

        public ICommand CommandRegister => new MvxCommand(() => ShowViewModel<RegisterViewModel>());
    }
}
