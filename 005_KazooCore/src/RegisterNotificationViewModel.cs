/*
 * Modal view model that shows a registration page for a given url. On close it asks the
 * registration to remind later, unless the page has reported that it finished.
 */
using System.Windows.Input;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;

namespace Kazoo.Core
{
    public class RegisterNotificationViewModel : SuspendableMvxViewModel, IModalViewModel
    {
        private Kazoo.Core.IModel iModel;
        private bool iFinished;

        public RegisterNotificationViewModel(Kazoo.Core.IModel aModel)
        {
            iModel = aModel;
        }

        public void Init(string aUrl)
        {
            // Resetting the flag makes each showing start as unfinished.
            iFinished = false;
            Url = aUrl;
        }

        public ICommand CommandClose
        {
            get
            {
                return new MvxCommand(
                    () =>
                    {
                        // If close runs before the finished command, RemindMeLater is called; the
                        // dialog closes either way.
                        if (!iFinished)
                        {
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
                return new MvxCommand(
                    () =>
                    {
                        iFinished = true;
                    });
            }
        }

        public string Url
        {
            get;
            private set;
        }
    }
}
