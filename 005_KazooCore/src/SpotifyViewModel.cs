/*
 * Modal view model whose commands launch the store app for EStoreApp.Spotify, open its installer
 * page, or open a help web page. Each command resolves IModelAppStoreHandler from the Mvx
 * container when it runs. If that fails, it writes a message to the model's log instead. Every
 * command closes the modal afterwards, whether or not the handler resolved.
 */
namespace Kazoo.Core
{
    using System.Windows.Input;

    using MvvmCross.Core.ViewModels;
    using MvvmCross.Platform;

    using Kazoo.Core.Models;
    using Kazoo.Core.ViewModels.Types;

    public class SpotifyViewModel : SuspendableMvxViewModel, IModalViewModel
    {
        public SpotifyViewModel()
        {
        }

        /// <summary>
        /// Each read of a command property builds a new MvxCommand instance.
        /// </summary>
        public ICommand CommandClose => new MvxCommand(() => this.Close(this));

        private IModelAppStoreHandler Handler => Mvx.CanResolve<IModelAppStoreHandler>() 
            ? Mvx.Resolve<IModelAppStoreHandler>()
            : null;

        /// <summary>
        /// If the handler can report install state, an installed app is opened and a missing one
        /// goes to the installer page; if it cannot report, the app is opened directly.
        /// </summary>
        public ICommand CommandOpenSpotifyApp => new MvxCommand(() =>
        {
            if (Mvx.TryResolve(out IModelAppStoreHandler handler))
            {
                if (handler.CanQueryAppInstallationState)
                {
                    if (!handler.IsAppInstalled(EStoreApp.Spotify))
                    {
                        handler.OpenStoreInstallerPage(EStoreApp.Spotify);
                    }
                    else
                    {
                        handler.OpenStoreApp(EStoreApp.Spotify);
                    }
                }
                else
                {
                    handler.OpenStoreApp(EStoreApp.Spotify);
                }
            }
            else
            {
                Mvx.Resolve<IModel>().Log.Write("Open Spotify failed: cannot resolve IModelAppStoreHandler");
            }
            
            // Close sits outside both branches, so the modal dismisses even when no handler was
            // found.
            this.Close(this);
        });

        public ICommand CommandOpenSpotifyInstallerPage => new MvxCommand(() =>
        {
            if (Mvx.TryResolve(out IModelAppStoreHandler handler))
            {
                handler.OpenStoreInstallerPage(EStoreApp.Spotify);
            }
            else
            {
                Mvx.Resolve<IModel>().Log.Write("Open Spotify installer page failed: cannot resolve IModelAppStoreHandler");
            }
            
            this.Close(this);
        });

        private const string kHelpUri = "https://spotify.com/connect";
        /// <summary>
        /// Passes the constant URI unchanged to the handler's OpenWebLink.
        /// </summary>
        public ICommand CommandOpenSpotifyHelpPage => new MvxCommand(() =>
        {
            if (Mvx.TryResolve(out IModelAppStoreHandler handler))
            {
                handler.OpenWebLink(kHelpUri);
            }
            else
            {
                Mvx.Resolve<IModel>().Log.Write("Open Spotify help page failed: cannot resolve IModelAppStoreHandler");
            }
            
            this.Close(this);
        });
    }
}
