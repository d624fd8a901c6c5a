namespace Kazoo.Core.ViewModels.Types
{
    /// <summary>
    /// Marks a view model that browses a media endpoint.
    /// </summary>
    public interface IMediaEndpointViewModel
    {
    }
}
