/*
 * Shows the product registration page in a modal. A watcher on the registration action copies the
 * URL of each qualifying job into Url and notifies the view, and a refresh is requested at once so
 * a job can arrive. The view reports completion through CommandIsFinished, and closing without
 * that defers registration through RemindMeLater. Disposing stops the watcher.
 */
using System;
using System.Windows.Input;

using MvvmCross.Core.ViewModels;

using CyreTro.Os.App;

using Kazoo.Core.ViewModels.Types;
using peldevioRegistration;

namespace Kazoo.Core
{
    /// <summary>
    /// ViewModel for product registration modal.
    /// </summary>
    public class RegisterViewModel : SuspendableMvxViewModel, IDisposable, IModalViewModel
    {
        private readonly IDisposable iWatcher;
        private bool iFinished = false;
        private IModel iModel;
        private bool disposed = false;

        public RegisterViewModel(IModel aModel)
        {
            iModel = aModel;
            iWatcher = aModel.Registration.Action.CreateWatcher(j =>
            {
                // Only jobs with a non-empty URL that demand contact are shown. A new job resets
                // iFinished, so the fresh page must be completed again before closing counts as
                // done.
                if (j != null && j != Job.Empty && !String.IsNullOrEmpty(j.Url) && j.ForcedContact)
                {
                    iFinished = false;
                    aModel.Log.Write("Registration URL:" + j.Url);
                    Url = j.Url;
                    RaisePropertyChanged(() => Url);
                }
            });

            // refresh data
            aModel.Registration.Refresh(true, (r) => { });
        }

        public ICommand CommandClose
        {
            get
            {
                return new MvxCommand(() =>
                {
                    // This is skipped after CommandIsFinished has run, so a completed registration
                    // is not deferred.
                    if (!iFinished)
                    {
                        iModel.Log.Write("Registration: Remind Me Later");
                        iModel.Registration.RemindMeLater();
                    }
                    Close(this);
                });
            }
        }

        public ICommand CommandIsFinished
        {
            get
            {
                return new MvxCommand(() =>
                {
                    iModel.Log.Write("Registration: Finished");
                    iFinished = true;
                });
            }
        }

        public string Url { get; private set; }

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
                iWatcher.Dispose();
            }
        }

        #endregion IDisposable
    }
}
