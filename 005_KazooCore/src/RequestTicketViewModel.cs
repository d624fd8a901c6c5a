/*
 * Decides whether the user may open a ticket and offers two commands that navigate to ticket
 * submission, one for an enhancement and one for a problem. Two watchers feed the decision. The
 * update watcher allows tickets only on a release or production build with no update pending, and
 * the feed-overrides watcher can allow any submission regardless. Each watcher raises
 * CanCreateTicket and re-queries both commands, and an update check is started so the update
 * watcher receives a value.
 */
using System;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;
using CyreTro.Xen;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using peldevioTicketing;
using ohAutoUpdate;
using peldevioRegistration;

namespace Kazoo.Core
{
    /// <summary>
    /// ViewModel for request ticket view.
    /// </summary>
    public class RequestTicketViewModel : SuspendableMvxViewModel, IDisposable
    {
        private readonly IDisposable iWatcherUpdates;        
        private readonly IDisposable iWatcherFeedOverrides;
        /// <summary>
        /// This starts false, so until the update watcher reports, ticket creation depends on the
        /// feed override alone.
        /// </summary>
        private bool iCanCreateTicket;
        private bool allowTicketsFeedOverride;
        private MvxCommand iCommandCreateEnhancementTicket;
        private MvxCommand iCommandCreateProblemTicket;
        private bool disposed = false;

        public RequestTicketViewModel(IModel aModel)
        {
            iCanCreateTicket = false;

            iWatcherFeedOverrides = aModel.FeedOverrides.CreateWatcher(overrides =>
            {
                allowTicketsFeedOverride = overrides.TicketingAllowAnySubmissions;

                RaisePropertyChanged(() => CanCreateTicket);
                // The commands are created lazily on first read, so before that these calls do
                // nothing; a command reads CanCreateTicket itself once it exists.
                iCommandCreateEnhancementTicket?.RaiseCanExecuteChanged();
                iCommandCreateProblemTicket?.RaiseCanExecuteChanged();
            });

            iWatcherUpdates = aModel.AutoUpdate.UpdateAvailable.CreateWatcher((available) =>
            {
                EReleaseQuality quality = aModel.AutoUpdate.CurrentApplicationQuality;
                bool isRelease = quality == EReleaseQuality.eRelease || quality == EReleaseQuality.eProduction;
                // For example, an eRelease build with no update available yields true, while the
                // same build with an update pending yields false.
                iCanCreateTicket = (!available) && isRelease;
                RaisePropertyChanged(() => CanCreateTicket);
                iCommandCreateEnhancementTicket?.RaiseCanExecuteChanged();
                iCommandCreateProblemTicket?.RaiseCanExecuteChanged();
            });

            // refresh data
            aModel.AutoUpdate.CheckForUpdates(info => { });
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherFeedOverrides.Dispose();
                iWatcherUpdates.Dispose();
            }
        }

        #endregion IDisposable

        /// <summary>
        /// Either source is enough on its own: a pending update blocks tickets only while the
        /// override is off.
        /// </summary>
        public bool CanCreateTicket { get => iCanCreateTicket || allowTicketsFeedOverride; }

        public ICommand CommandCreateEnhancementTicket
        {
            get
            {
                if (iCommandCreateEnhancementTicket == null)
                {
                    // The command is built once and cached so the watchers can signal this same
                    // instance; its can-execute check reads CanCreateTicket again each time the
                    // view asks.
                    iCommandCreateEnhancementTicket = new MvxCommand(() =>
                    {
                        ShowViewModel<SubmitTicketViewModel>(new { aTicketType = ETicketType.eEnhancement });
                    }, () => { return CanCreateTicket; });
                }

                return iCommandCreateEnhancementTicket;
            }
        }

        public ICommand CommandCreateProblemTicket
        {
            get
            {
                if (iCommandCreateProblemTicket == null)
                {
                    iCommandCreateProblemTicket = new MvxCommand(() =>
                    {
                        ShowViewModel<SubmitTicketViewModel>(new { aTicketType = ETicketType.eProblem });
                    }, () => { return CanCreateTicket; });
                }

                return iCommandCreateProblemTicket;
            }
        }
    }
}
