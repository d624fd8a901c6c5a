/*
 * Fullscreen volume page opened by VolumeControlFullscreenViewModel.Open; it adds nothing beyond
 * VolumeViewModelBase.
 */
namespace Kazoo.Core
{
    public class VolumeFullscreenViewModel : VolumeViewModelBase
    {
        public VolumeFullscreenViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
