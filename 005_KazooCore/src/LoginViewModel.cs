/*
 * Drives a login screen for one streaming service, chosen by the ServiceId navigation parameter.
 * Username, password and the default-credentials flag are read and written straight through to
 * per-service fields of the model's settings, picked by the service id string. OnInitialised has
 * to run before those properties are meaningful: it sets the id, subscribes to the service's
 * combined state and preferred login method, and for the Tidal id starts a registration whose
 * callback may set a banner. CommandLogin either hands the credentials to the service's
 * username/password handler or navigates to the OAuth view model. The registration, both
 * subscriptions and the dispose handler all live in one CompositeDisposable that Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using System.Windows.Input;

using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

using peldevioRegistration;

using CyreTro.Os.App;

using StreamingService;

namespace Kazoo.Core
{
    public class LoginViewModel : NavigableViewModel<StreamingServiceNavigationParameters>, IDisposable
    {
        /// <summary>
        /// Null until OnInitialised copies it from the navigation parameters, so the per-service
        /// properties fall through to their assert branch before then.
        /// </summary>
        private string iServiceId;
        /// <summary>
        /// Owns the dispose handler, the Tidal registration and both subscriptions, so one Dispose
        /// call ends all of them.
        /// </summary>
        private readonly CompositeDisposable disposables;
        private string iStatus;
        /// <summary>
        /// Only created for the "tidalhifi.com" id; stays null for every other service.
        /// </summary>
        private TidalRegistration iTidalRegistration;
        /// <summary>
        /// Gives callbacks a way to skip their work once this view model has been disposed.
        /// </summary>
        private readonly DisposeHandler iDisposeHandler;
        private string iBannerUrl;
        /// <summary>
        /// Keeps a second Dispose call from disposing the composite again.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Holds the enum's default value until PreferredLoginMethod first emits.
        /// </summary>
        private ECredentialsType credentialsType;

        public LoginViewModel(IModel aModel)
            : base(aModel)
        {
            iDisposeHandler = new DisposeHandler();

            this.disposables = new CompositeDisposable();

            this.disposables.Add(iDisposeHandler);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Work happens only on the explicit path and only once; a finalizer call with
            // disposing false does nothing.
            if (disposing && !this.disposed)
            {
                this.disposed = true;

                this.disposables.Dispose();
            }
        }

        public override bool IsRoot
        {
            get { return true; }
        }

        public string Username
        {
            get
            {
                // Chained string comparisons pick the settings field. An id outside these five
                // asserts and returns an empty string, which makes CanLogin false.
                if (iServiceId == "tidalhifi.com")
                    return iModel.Settings.TidalUsername;
                if (iServiceId == "qobuz.com")
                    return iModel.Settings.QobuzUsername;
                if (iServiceId == "tunein.com")
                    return iModel.Settings.TuneInUsername;
                if (iServiceId == "calmradio.com")
                    return iModel.Settings.CalmRadioUsername;
                if (iServiceId == "deezer.com")
                    return iModel.Settings.DeezerUsername;

                Do.Assert(false);
                return string.Empty;
            }
            set
            {
                // For an unrecognised id nothing is stored, yet CanLogin is still re-raised.
                if (iServiceId == "tidalhifi.com")
                    iModel.Settings.TidalUsername = value;
                else if (iServiceId == "qobuz.com")
                    iModel.Settings.QobuzUsername = value;
                else if (iServiceId == "tunein.com")
                    iModel.Settings.TuneInUsername = value;
                else if (iServiceId == "calmradio.com")
                    iModel.Settings.CalmRadioUsername = value;
                else if (iServiceId == "deezer.com")
                    iModel.Settings.DeezerUsername = value;

                // CanLogin depends on both Username and Password, so each setter notifies it.
                this.RaisePropertyChanged(() => CanLogin);
            }
        }

        public string Password
        {
            get
            {
                if (iServiceId == "tidalhifi.com")
                    return iModel.Settings.TidalPassword;
                if (iServiceId == "qobuz.com")
                    return iModel.Settings.QobuzPassword;
                if (iServiceId == "tunein.com")
                    return iModel.Settings.TuneInPassword;
                if (iServiceId == "calmradio.com")
                    return iModel.Settings.CalmRadioPassword;
                if (iServiceId == "deezer.com")
                    return iModel.Settings.DeezerPassword;

                Do.Assert(false);
                return string.Empty;
            }
            set
            {
                if (iServiceId == "tidalhifi.com")
                    iModel.Settings.TidalPassword = value;
                else if (iServiceId == "qobuz.com")
                    iModel.Settings.QobuzPassword = value;
                else if (iServiceId == "tunein.com")
                    iModel.Settings.TuneInPassword = value;
                else if (iServiceId == "calmradio.com")
                    iModel.Settings.CalmRadioPassword = value;
                else if (iServiceId == "deezer.com")
                    iModel.Settings.DeezerPassword = value;
                this.RaisePropertyChanged(() => this.CanLogin);
            }
        }

        /// <summary>
        /// Its setter raises no change notification, unlike Username and Password.
        /// </summary>
        public bool DefaultLoginDetails
        {
            get
            {
                if (iServiceId == "tidalhifi.com")
                    return iModel.Settings.TidalDefaultCredentials;
                if (iServiceId == "qobuz.com")
                    return iModel.Settings.QobuzDefaultCredentials;
                if (iServiceId == "tunein.com")
                    return iModel.Settings.TuneInDefaultCredentials;
                if (iServiceId == "calmradio.com")
                    return iModel.Settings.CalmRadioDefaultCredentials;
                if (iServiceId == "deezer.com")
                    return iModel.Settings.DeezerDefaultCredentials;

                Do.Assert(false);
                return false;
            }
            set
            {
                if (iServiceId == "tidalhifi.com")
                    iModel.Settings.TidalDefaultCredentials = value;
                else if (iServiceId == "qobuz.com")
                    iModel.Settings.QobuzDefaultCredentials = value;
                else if (iServiceId == "tunein.com")
                    iModel.Settings.TuneInDefaultCredentials = value;
                else if (iServiceId == "calmradio.com")
                    iModel.Settings.CalmRadioDefaultCredentials = value;
                else if (iServiceId == "deezer.com")
                    iModel.Settings.DeezerDefaultCredentials = value;
            }
        }

        public string ServiceId
        {
            get { return iServiceId; }
        }

        public string Status
        {
            get { return iStatus; }
        }

        public bool IsOAuthLogin
        {
            get { return credentialsType == ECredentialsType.eOAuth; }
        }

        public bool IsUsernamePasswordLogin
        {
            get { return credentialsType == ECredentialsType.eUsernamePassword; }
        }

        public bool ShowUpgradeNotice
        {
            // True when the service is listed as supporting OAuth but the current method is still
            // username/password. For example, an OAuth-capable id with credentialsType
            // eUsernamePassword gives true.
            get { return StreamingServiceHelpers.kServicesSupportingOAuth.Contains(iServiceId) && IsUsernamePasswordLogin; }
        }

        public string ServiceName
        {
            get
            {
                return StreamingServiceHelpers.GetServiceNameFromId(iServiceId);
            }
        }

        public bool CanLogin
        {
            get
            {
                // Username and Password must both be non-empty. An OAuth login needs no input
                // here, and an unknown method is never allowed.
                if (IsUsernamePasswordLogin)
                    return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);

                if (IsOAuthLogin)
                    return true;

                return false;
            }
        }

        public ICommand CommandBanner
        {
            // A new command is built on each read; the OAuth and credential state is read only
            // when it runs.
            get { return new MvvmCross.Core.ViewModels.MvxCommand(OnBannerPressed); }
        }

        private void OnBannerPressed()
        {
            // The null-conditional yields a null URL when there is no Tidal registration.
            ShowViewModel<RegisterNotificationViewModel>(new { aUrl = iTidalRegistration?.Action.Value.Url });
        }

        public string BannerUrl
        {
            get { return iBannerUrl; }
            set
            {
                iBannerUrl = value;
                RaisePropertyChanged(() => BannerUrl);
            }
        }

        public ICommand CommandLogin
        {
            get
            {
                // A fresh command is returned on every get, which is why the login-method
                // subscription raises CommandLogin so bindings fetch it again.
                return new MvvmCross.Core.ViewModels.MvxCommand(() =>
                {
                    // CanLogin is checked again at execution time because the command has no
                    // CanExecute predicate.
                    if (CanLogin)
                    {
                        if (credentialsType == ECredentialsType.eUsernamePassword)
                        {
                            var loginDetails = new { Username, Password };
                            // Credentials are verified first, then always persisted on a username/password login.
                            iModel.GetStreamingServiceFor(iServiceId).UsernamePasswordHandler.Login(loginDetails.Username, loginDetails.Password, verifyFirst: true);
                        }
                        else if (credentialsType == ECredentialsType.eOAuth)
                        {
                            var navigationParameters = new StreamingServiceNavigationParameters { ServiceId = iServiceId };
                            ShowViewModel<OAuthLoginViewModel, StreamingServiceNavigationParameters>(navigationParameters);
                        }
                        else
                        {
                            Do.Assert(false, "Codepath should not be reached.");
                        }

                        // Runs for both branches once CanLogin passes.
                        iModel.Track("StreamingServiceAction", new System.Collections.Generic.Dictionary<string, string> {{ "Action", "Login" }});
                    }
                });
            }
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // Must be set before the lookups and subscriptions below, since every per-service
            // property keys on this id.
            this.iServiceId = this.Parameters.ServiceId;

            var streamingService = iModel.GetStreamingServiceFor(iServiceId);

            if (iServiceId == "tidalhifi.com")
            {
                // The constructor receives the current local time, the settings' install id, this
                // view model's callback and the log; the final argument is passed as 3000.
                this.iTidalRegistration = new TidalRegistration(iModel.House, iModel.RegistrationEndpoint,
                    DateTime.Now,
                    iModel.Settings.InstallId, TidalRegistrationCallback, iModel.Log, 3000);

                // Added to the composite so it is disposed along with the view model.
                disposables.Add(iTidalRegistration);
            }

            var statusSubscription = streamingService.CombinedState.Subscribe(status =>
            {
                iStatus = status.StatusMessage;
                // Each status emission clears the stored password through the setter. That writes
                // an empty string into the service's settings and raises CanLogin; Password and
                // Status are then raised explicitly for the view.
                Password = string.Empty;
                RaisePropertyChanged(() => Password);
                RaisePropertyChanged(() => Status);
            });

            disposables.Add(statusSubscription);

            var loginSubscription = streamingService.PreferredLoginMethod.Subscribe(loginMethod =>
            {

                // Maps the service's preferred method to credentialsType. Any value other than
                // OAuth or UsernamePassword becomes eUnknown, which disables login.
                switch (loginMethod)
                {
                    case EPreferredLoginMethod.OAuth:
                        credentialsType = ECredentialsType.eOAuth;
                        break;
                    case EPreferredLoginMethod.UsernamePassword:
                        credentialsType = ECredentialsType.eUsernamePassword;
                        break;
                    default:
                        credentialsType = ECredentialsType.eUnknown;
                        break;
                }

                // Names are passed as strings, and all four properties derive from
                // credentialsType, so they are refreshed together.
                RaisePropertyChanged("CanLogin");
                RaisePropertyChanged("IsOAuthLogin");
                RaisePropertyChanged("CommandLogin");
                RaisePropertyChanged("IsUsernamePasswordLogin");
            });

            disposables.Add(loginSubscription);
        }

        private void TidalRegistrationCallback(bool aResult)
        {
            iModel.Log.Write("TidalRegistrationCallback result=" + aResult.ToString());
            // The registration can call back after this view model is disposed. The handler then
            // skips the body, so a torn-down screen gets no BannerUrl updates.
            iDisposeHandler.WhenNotDisposed(() =>
            {
                if (aResult)
                {
                    var job = this.iTidalRegistration.Action.Value;
                    // A banner is shown only when the job carries both a target URL and a banner
                    // image URL. If either is empty the banner is cleared, so pressing it never
                    // navigates to a missing URL.
                    if (!string.IsNullOrEmpty(job.Url) && !string.IsNullOrEmpty(job.BannerUrl))
                    {
                        iModel.Log.Write("TidalRegistrationCallback banner URL=" + job.BannerUrl);
                        BannerUrl = job.BannerUrl;
                    }
                    else
                    {
                        iModel.Log.Write("TidalRegistrationCallback banner URL=" + job.BannerUrl);
                        BannerUrl = null;
                    }
                }
                else
                {
                    // A failed registration also clears the banner.
                    BannerUrl = null;
                }
            });
        }
    }
}
