namespace Kazoo.Core
{
    // fullscreen version of the transport controls. Note, there is also a footer version. Base 
    // implementation is the same but different Developers wants design
    public class TransportControlsFullscreenViewModel : TransportControlsViewModelBase
    {
        /// <summary>
        /// No fullscreen-specific behaviour; shares everything with the footer version through the
        /// base.
        /// </summary>
        public TransportControlsFullscreenViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
