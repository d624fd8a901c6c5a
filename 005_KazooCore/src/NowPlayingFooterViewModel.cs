/*
 * Now-playing view model variant that opens the fullscreen now-playing view model, either from
 * CommandSet or when a messenger request names that type. The constructor subscribes on the main
 * thread and keeps the token, and Dispose releases it once.
 */
using MvvmCross.Core.ViewModels;
using MvvmCross.Plugins.Messenger;
using MvvmCross.Platform;
using System.Windows.Input;

namespace Kazoo.Core
{
    public class NowPlayingFooterViewModel : NowPlayingViewModel
    {
        public NowPlayingFooterViewModel(IModel aModel)
            : base(aModel)
        {
            iRequestShowViewModelToken = Mvx.Resolve<IMvxMessenger>().SubscribeOnMainThread<MessageRequestViewModel>(MessageRequestShowViewModel);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Base disposal runs first; the flag stops a second Dispose from disposing the token
            // again.
            if (disposing && !disposed)
            {
                disposed = true;
                iRequestShowViewModelToken.Dispose();
            }
        }

        public ICommand CommandSet
        {
            get
            {
                // A fresh command is built on every read.
                return new MvxCommand(DoSet);
            }
        }

        public override bool IsRoot
        {
            get
            {
                return false;
            }
        }

        private void MessageRequestShowViewModel(MessageRequestViewModel message)
        {
            // Requests for any other view model type are ignored here.
            if (message.ViewModel == typeof(NowPlayingFullscreenViewModel))
            {
                ShowViewModel<NowPlayingFullscreenViewModel>(null, null);
            }
        }

        private void DoSet()
        {
            ShowViewModel<NowPlayingFullscreenViewModel>(null, null);
        }

        private readonly MvxSubscriptionToken iRequestShowViewModelToken;
        private bool disposed;
    }
}
