/*
 * Shows the status of one streaming service and lets the user edit its stored login settings,
 * retry the login or log out. OnInitialised reads the service id from the navigation parameters,
 * picks the matching service from the model and subscribes to its CombinedState so that Status
 * follows the status message. Username, Password and DefaultLoginDetails map directly to
 * per-service settings, chosen by comparing the id against four fixed strings. ServiceName maps
 * the same id to a display name. For an unrecognised id, the getters call Do.Assert(false) and
 * fall back to an empty string or false, and the setters do nothing.
 */
using System;
using System.Windows.Input;

using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

using MvvmCross.Core.ViewModels;

using CyreTro.Os.App;

using StreamingService;

namespace Kazoo.Core
{
    public class ErrorViewModel : NavigableViewModel<StreamingServiceNavigationParameters>, IDisposable
    {
        private readonly IModel iModel;
        /// <summary>
        /// Null until OnInitialised runs. Before then, every getter that switches on it takes the
        /// assert branch.
        /// </summary>
        private String iServiceId;
        /// <summary>
        /// Created in OnInitialised and released in Dispose.
        /// </summary>
        private IDisposable iStatusWatcher;
        private String iStatus;
        private bool disposed;

        public ErrorViewModel(IModel aModel)
            : base (aModel)
        {
            this.iModel = aModel;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body at most once; a call with disposing false releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                this.disposed = true;

                if (this.iStatusWatcher != null)
                {
                    this.iStatusWatcher.Dispose();
                    this.iStatusWatcher = null;
                }                
            }
        }

        public override Boolean IsRoot
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// For example, the id "qobuz.com" reads and writes QobuzUsername in the model's settings.
        /// </summary>
        public String Username
        {
            get
            {
                // The comparison uses String ==, which is ordinal and case sensitive, so
                // "TuneIn.com" matches no branch.
                if (this.iServiceId == "tidalhifi.com")
                {
                    return this.iModel.Settings.TidalUsername;
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    return this.iModel.Settings.QobuzUsername;
                }
                else if (this.iServiceId == "tunein.com")
                {
                    return this.iModel.Settings.TuneInUsername;
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    return this.iModel.Settings.CalmRadioUsername;
                }
                else
                {
                    Do.Assert(false);
                    return String.Empty;
                }
            }
            // Unlike the getter, the setter has no assert: for an unknown id, the value is dropped
            // without any signal.
            set
            {
                if (this.iServiceId == "tidalhifi.com")
                {
                    this.iModel.Settings.TidalUsername = value;
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    this.iModel.Settings.QobuzUsername = value;
                }
                else if (this.iServiceId == "tunein.com")
                {
                    this.iModel.Settings.TuneInUsername = value;
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    this.iModel.Settings.CalmRadioUsername = value;
                }
            }
        }

        /// <summary>
        /// Uses the same four-way mapping onto the per-service password settings.
        /// </summary>
        public String Password
        {
            get
            {
                if (this.iServiceId == "tidalhifi.com")
                {
                    return this.iModel.Settings.TidalPassword;
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    return this.iModel.Settings.QobuzPassword;
                }
                else if (this.iServiceId == "tunein.com")
                {
                    return this.iModel.Settings.TuneInPassword;
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    return this.iModel.Settings.CalmRadioPassword;
                }
                else
                {
                    Do.Assert(false);
                    return String.Empty;
                }
            }
            set
            {
                if (this.iServiceId == "tidalhifi.com")
                {
                    this.iModel.Settings.TidalPassword = value;
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    this.iModel.Settings.QobuzPassword = value;
                }
                else if (this.iServiceId == "tunein.com")
                {
                    this.iModel.Settings.TuneInPassword = value;
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    this.iModel.Settings.CalmRadioPassword = value;
                }
            }
        }

        /// <summary>
        /// Uses the same four-way mapping onto the per-service default-credentials settings.
        /// </summary>
        public Boolean DefaultLoginDetails
        {
            get
            {
                if (this.iServiceId == "tidalhifi.com")
                {
                    return this.iModel.Settings.TidalDefaultCredentials;
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    return this.iModel.Settings.QobuzDefaultCredentials;
                }
                else if (this.iServiceId == "tunein.com")
                {
                    return this.iModel.Settings.TuneInDefaultCredentials;
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    return this.iModel.Settings.CalmRadioDefaultCredentials;
                }
                else
                {
                    Do.Assert(false);
                    return false;
                }
            }
            set
            {
                if (this.iServiceId == "tidalhifi.com")
                {
                    this.iModel.Settings.TidalDefaultCredentials = value;
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    this.iModel.Settings.QobuzDefaultCredentials = value;
                }
                else if (this.iServiceId == "tunein.com")
                {
                    this.iModel.Settings.TuneInDefaultCredentials = value;
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    this.iModel.Settings.CalmRadioDefaultCredentials = value;
                }
            }
        }

        public String ServiceId
        {
            get
            {
                return this.iServiceId;
            }
        }

        public String Status
        {
            get
            {
                return this.iStatus;
            }
        }

        /// <summary>
        /// Fixed display names for the four ids; any other id asserts and returns an empty string.
        /// </summary>
        public String ServiceName
        {
            get
            {
                if (this.iServiceId == "tidalhifi.com")
                {
                    return "TIDAL";
                }
                else if (this.iServiceId == "qobuz.com")
                {
                    return "Qobuz";
                }
                else if (this.iServiceId == "tunein.com")
                {
                    return "TuneIn";
                }
                else if (this.iServiceId == "calmradio.com")
                {
                    return "CalmRadio";
                }
                else
                {
                    Do.Assert(false);
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Builds a new command on every get. It looks the service up through
        /// GetStreamingServiceFor, not the four-way choice used in OnInitialised.
        /// </summary>
        public ICommand CommandRetry
        {
            get
            {
                return new MvxCommand
                (
                    () =>
                    {
                        IStreamingService service = this.iModel.GetStreamingServiceFor(iServiceId);

                        var supportsUsernamePasswordLogin = false;
                        // The flag is checked straight after Subscribe, and the subscription ends
                        // with the using block. Only a value delivered during Subscribe can
                        // therefore turn it true; otherwise it stays false and no relogin happens.
                        using (service.SupportsUsernamePasswordLogin.Subscribe(x => supportsUsernamePasswordLogin = x))
                        {
                            if (supportsUsernamePasswordLogin)
                            {
                                service.UsernamePasswordHandler.Relogin();
                            }
                        }                
                    }
                );
            }
        }

        /// <summary>
        /// Builds a new command on every get. It calls Logout on the service that
        /// GetStreamingServiceFor returns for the current id.
        /// </summary>
        public ICommand CommandLogout
        {
            get
            {
                return new MvxCommand
                (
                    () =>
                    {
                        this.iModel.GetStreamingServiceFor(iServiceId).Logout();
                    }
                );
            }
        }

        /// <summary>
        /// Must run before the properties are used, because it sets iServiceId. Parameters is read
        /// after base.OnInitialised.
        /// </summary>
        protected override void OnInitialised()
        {
            base.OnInitialised();

            this.iServiceId = Parameters.ServiceId;

            IStreamingService service = null;
            
            if (this.iServiceId == "tidalhifi.com")
            {
                service = this.iModel.Tidal;
            }
            else if (this.iServiceId == "qobuz.com")
            {
                service = this.iModel.Qobuz;
            }
            else if (this.iServiceId == "tunein.com")
            {
                service = this.iModel.TuneIn;
            }
            else if (this.iServiceId == "calmradio.com")
            {
                service = this.iModel.CalmRadio;
            }
            else
            {
                Do.Assert(false);
            }

            // Each state update stores its status message and raises Status. The subscription is
            // kept so that Dispose can end it.
            this.iStatusWatcher = service.CombinedState.Subscribe(state =>
            {
                this.iStatus = state.StatusMessage;
                this.RaisePropertyChanged(() => this.Status);
            });
        }
    }
}
