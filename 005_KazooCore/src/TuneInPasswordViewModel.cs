/*
 * Lets the user enter a TuneIn password and checks it against the current endpoint. The
 * constructor subscribes to the model's TuneIn endpoint stream and keeps the latest value as an
 * ITuneInEndpoint. The password lives in the model's settings, and editing it clears any earlier
 * failure. The login command calls Verify on an authenticating endpoint and schedules the outcome
 * onto the model's watchable thread. On success, the password is copied to the endpoint and the
 * view closes; on failure, the password is cleared and the failure flag is set.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Core.ViewModels;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.TuneIn.MediaEndpoint;

using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class TuneInPasswordViewModel : NavigableViewModel<NavigationParameters>, IDisposable
    {
        
        bool iPasswordVerificationFailed;

        readonly IDisposable endpointWatcher;
        /// <summary>
        /// Null when the latest proxy is not an ITuneInEndpoint; Username then reads as empty and
        /// login does nothing.
        /// </summary>
        ITuneInEndpoint endpoint;
        
        public TuneInPasswordViewModel(IModel aModel)
            : base(aModel)
        {
            iPasswordVerificationFailed = false;
            this.endpointWatcher = iModel.TuneIn.Endpoint.Subscribe(proxy =>
                this.endpoint = proxy as ITuneInEndpoint);
        }
        
        public string Username
        {
            get { return (endpoint as IFavouritingRequiresAuthenticationEndpoint)?.Username ?? String.Empty; }
        }

        public string Password
        {
            get { return iModel.Settings.TuneInPassword; }
            set
            {
                iModel.Settings.TuneInPassword = value;
                // Typing after a failed attempt hides the error again.
                iPasswordVerificationFailed = false;
                RaisePropertyChanged(() => PasswordVerificationFailed);
                RaisePropertyChanged(() => CanLogin);
                // Raised so bindings fetch a fresh command whose CanExecute reads the updated
                // CanLogin.
                RaisePropertyChanged(() => CommandLogin);
            }
        }
        
        public bool CanLogin
        {
            get { return !String.IsNullOrEmpty(Password); }
        }
        
        public bool PasswordVerificationFailed
        {
            get { return iPasswordVerificationFailed; }
        }

        public System.Windows.Input.ICommand CommandLogin
        {
            get 
            {
                return new MvvmCross.Core.ViewModels.MvxCommand(() =>
                {
                    // With no authenticating endpoint there is nothing to verify against.
                    (endpoint as IFavouritingRequiresAuthenticationEndpoint)?.Verify(Password)
                        .ContinueWith(
                            t =>
                                iModel.WatchableThread.Schedule(() =>
                           {
                               // A verify that faulted or was cancelled counts as failed.
                               if (t.Status == TaskStatus.RanToCompletion && t.Result)
                               {
                                   (endpoint as IFavouritingRequiresAuthenticationEndpoint).Password = this.iModel.Settings.TuneInPassword;
                                   // The view closes only on a successful verify. A failure keeps
                                   // it open with the error shown.
                                   Close(this);
                               }
                               else
                               {
                                   // The setter resets iPasswordVerificationFailed to false, so
                                   // the flag must be set after this line, not before.
                                   Password = String.Empty;
                                   iPasswordVerificationFailed = true;
                                   RaisePropertyChanged(() => PasswordVerificationFailed);
                                   RaisePropertyChanged(() => Password);
                                   RaisePropertyChanged(() => CanLogin);
                               }
                           }));
                },
                () => CanLogin);
            }
        }

        public System.Windows.Input.ICommand CommandClose
        {
            get
            {
                return new MvxCommand(() => Close(this));
            }
        }

        public override bool IsRoot => false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // No disposed guard, so every call disposes the subscription again.
                endpointWatcher.Dispose();
            }
        }
    }

}
