using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using CyreTro.Os.JalleNex.DeviceAssociation;

namespace Kazoo.Core
{
    /// <summary>
    /// The services tab: the cloud account (sign in through its web page, who is signed in, the
    /// players associated with it, sign out) and the services home page.
    /// </summary>
    public class SettingsLinnLabsTabViewModel : SettingsTabViewModel
    {
        private readonly IDisposable iStatusWatcher;
        private readonly IDisposable iDevicesWatcher;

        public SettingsLinnLabsTabViewModel(IModel aModel)
            : base(aModel)
        {
            iStatusWatcher = aModel.JalleNex.Status.CreateWatcher(s =>
            {
                RaisePropertyChanged(() => IsLoggedIn);
                RaisePropertyChanged(() => Email);
                RaisePropertyChanged(() => LoginUrl);
            });
            iDevicesWatcher = aModel.JalleNex.Devices.CreateWatcher(d => RaisePropertyChanged(() => Devices));
        }

        public string HomePage => iModel.FeedOverrides.Value?.LinnLabsHomePage;

        public bool IsLoggedIn => iModel.JalleNex.Status.Value?.AuthStatus?.IsLoggedIn ?? false;

        public string Email => iModel.JalleNex.Status.Value?.AuthStatus?.Email;

        /// <summary>
        /// The sign-in page; the view passes each address it is sent to to Finish.
        /// </summary>
        public string LoginUrl => iModel.JalleNex.Status.Value?.Uri;

        public IEnumerable<string> CookieDomains => iModel.JalleNex.CookieDomains.Where(d => d != null);

        public IEnumerable<IAssociatedLocalDevice> Devices => iModel.JalleNex.Devices.Value;

        /// <summary>
        /// True when the address is the sign-in redirect carrying the access code.
        /// </summary>
        public bool Finish(Uri aUri)
        {
            return iModel.JalleNex.Login(aUri);
        }

        public ICommand CommandLogout => new MvxCommand(() => iModel.JalleNex.Logout());

        public ICommand CommandRefresh => new MvxCommand(() => iModel.JalleNex.Refresh());

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                iStatusWatcher.Dispose();
                iDevicesWatcher.Dispose();
            }
            base.Dispose(aDisposing);
        }
    }
}
