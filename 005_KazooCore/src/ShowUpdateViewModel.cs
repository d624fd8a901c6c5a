/*
 * Presents an available app update and drives applying it. Version and Notes read the auto-update
 * service's current update details each time they are accessed. CommandUpdate checks that those
 * details can be applied, sets the status to Updating, and starts the update. Its callbacks feed
 * Progress and then set the status to Shutdown or Error. Each setter raises property-changed so
 * bound views refresh. CommandCancel closes this view model.
 */
using MvvmCross.Core.ViewModels;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;
using System;
using System.Windows.Input;
using System.Reactive.Linq;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class ShowUpdateViewModel : SuspendableMvxViewModel
    {
        private readonly IModel iModel;

        public ShowUpdateViewModel(IModel aModel)
        {
            // The status stays Idle until the update command actually starts an update.
            iUpdateStatus = UpdateStatus.Idle;
            iModel = aModel;
        }

        public void Init()
        {
        }

        public string Version
        {
            get
            {
                // When no update details are available, an empty string is returned rather than
                // null.
                if (iModel.AutoUpdate.AvailableUpdateDetails != null)
                {
                    return iModel.AutoUpdate.AvailableUpdateDetails.Version;
                }

                return string.Empty;
            }
        }

        public string[] Notes
        {
            get
            {
                if (iModel.AutoUpdate.AvailableUpdateDetails != null)
                {
                    return iModel.AutoUpdate.AvailableUpdateDetails.Notes;
                }

                // Unlike Version, Notes yields null rather than an empty array when no details
                // exist, so bindings must tolerate null.
                return null;
            }
        }

        public uint Progress
        {
            get { return iProgress; }
            set
            {
                iProgress = value;
                RaisePropertyChanged(() => Progress);
            }
        }
        private uint iProgress;

        public UpdateStatus UpdateStatus
        {
            get { return iUpdateStatus; }
            set
            {
                iUpdateStatus = value;
                RaisePropertyChanged(() => UpdateStatus);
            }
        }
        private UpdateStatus iUpdateStatus;

        public ICommand CommandUpdate
        {
            get
            {
                // A new command instance is created on every read of this property.
                return new MvxCommand(() =>
                {
                    // If AutoUpdate is null or refuses the details, nothing happens and the status
                    // keeps its current value.
                    if (iModel.AutoUpdate != null && iModel.AutoUpdate.CanApplyUpdate(iModel.AutoUpdate.AvailableUpdateDetails))
                    {
                        UpdateStatus = UpdateStatus.Updating;
                        // The same AvailableUpdateDetails that passed CanApplyUpdate are read
                        // again here and passed in.
                        iModel.AutoUpdate.ApplyUpdate(
                            iModel.AutoUpdate.AvailableUpdateDetails,
                            (progress) =>
                            {
                                // Routing through the setter raises property-changed for each
                                // progress report.
                                Progress = progress;
                            },
                            (success) =>
                            {
                                // The status never returns to Idle within this class; it ends as
                                // either Shutdown or Error.
                                if (success)
                                {
                                    UpdateStatus = UpdateStatus.Shutdown;
                                }
                                else
                                {
                                    UpdateStatus = UpdateStatus.Error;
                                }
                            });
                    }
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
    }
}
