/*
 * Volume control variant whose Open override navigates to the standard VolumeViewModel page rather
 * than the fullscreen one.
 */
using System.Reactive.Linq;

namespace Kazoo.Core
{
    public class VolumeControlFooterViewModel : VolumeControlViewModelBase
    {
        public VolumeControlFooterViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override void Open()
        {
            ShowViewModel<VolumeViewModel>();
        }
    }
}
