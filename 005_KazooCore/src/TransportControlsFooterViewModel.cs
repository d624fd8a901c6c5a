namespace Kazoo.Core
{
    // slim footer version of the transport controls. Note, there is a fullscreen version too, base 
    // implementation is the same but different Developers wants design
    public class TransportControlsFooterViewModel : TransportControlsViewModelBase
    {
        /// <summary>
        /// No footer-specific behaviour; differs from the fullscreen version only in the views that
        /// bind to it.
        /// </summary>
        public TransportControlsFooterViewModel(IModel aModel)
            : base(aModel)
        {
        }
    }
}
