/*
 * Standard volume page opened by VolumeControlFooterViewModel.Open; it adds nothing beyond
 * VolumeViewModelBase.
 */
namespace Kazoo.Core
{
    public class VolumeViewModel : VolumeViewModelBase
    {
        public VolumeViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
