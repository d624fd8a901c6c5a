/*
 * Volume control variant whose Open override navigates to VolumeFullscreenViewModel; apart from
 * that one override, all behaviour comes from VolumeControlViewModelBase.
 */
using System.Reactive.Linq;

namespace Kazoo.Core
{
    public class VolumeControlFullscreenViewModel : VolumeControlViewModelBase
    {
        public VolumeControlFullscreenViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override void Open()
        {
            ShowViewModel<VolumeFullscreenViewModel>();
        }
    }
}
