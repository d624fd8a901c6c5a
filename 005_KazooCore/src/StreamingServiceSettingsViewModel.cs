/*
 * Backs a modal settings screen for a single streaming service. OnInitialised reads the service id
 * from the navigation parameters, subscribes to that service's current username and republishes it
 * as Account. The logout and cancel commands both close the modal. The username subscription stays
 * open until Dispose releases it.
 */
using System;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using StreamingService;

namespace Kazoo.Core
{
    public class StreamingServiceSettingsViewModel : ViewModels.Types.NavigableViewModel<Models.StreamingServiceNavigationParameters>, ViewModels.Types.IModalViewModel, IDisposable
    {
        public StreamingServiceSettingsViewModel(IModel aModel)
            : base(aModel)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                // A second Dispose call finds disposed set and does nothing, and nulling the
                // watcher drops the reference to the released subscription.
                disposed = true;
                iCredentialsWatcher?.Dispose();
                iCredentialsWatcher = null;
            }
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // Parameters must carry a service id, because Account, ServiceName and CommandLogout
            // all look the service up by it, so OnInitialised has to run before any of them is
            // used.
            Do.Assert(Parameters.ServiceId != null);

            iServiceId = Parameters.ServiceId;

            var tagId = iModel.GetStreamingServiceFor(iServiceId).CurrentUsername;
            // Each username value the source pushes is stored and announced through Account, so
            // the bound view refreshes when the account changes; Dispose releases the returned
            // handle.
            iCredentialsWatcher = tagId.Subscribe(v =>
            {
                iUsername = v;

                RaisePropertyChanged(() => Account);
            });
        }

        public string Account
        {
            get { return iUsername; }
        }

        public string ServiceName
        {
            // The display name is derived from the service object's own ServiceId, not from the
            // stored iServiceId.
            get { return StreamingServiceHelpers.GetServiceNameFromId(iModel.GetStreamingServiceFor(iServiceId).ServiceId); }
        }

        public override bool IsRoot
        {
            get { return false; }
        }

        public ICommand CommandLogout
        {
            get
            {
                Do.Assert(iServiceId != null);

                // Each read of this property builds a new command object.
                return new MvxCommand(() =>
                {
                    // First throws if no tile has this id; the logout is recorded as a tracked
                    // action before the modal closes.
                    iModel.Tiles.Tiles.First(t => t.Id == iServiceId).Logout();
                    iModel.Track("StreamingServiceAction", new System.Collections.Generic.Dictionary<string, string> {{"Action", Constants.EStreamingServiceAction.Logout.ToString()}});
                    Close(this);
                });
            }
        }

        public ICommand CommandCancel
        {
            get
            {
                return new MvxCommand(() =>
                {
                    Close(this);
                });
            }
        }

        private string iServiceId;
        private IDisposable iCredentialsWatcher;
        private string iUsername;
        private bool disposed;
    }
}
