using Kazoo.Core.Controllers;
using Kazoo.Core.Models;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// Base of the screens that browse one container of an endpoint: the snapshot is the content of
    /// the datum the screen was opened with (the endpoint's root when there is none).
    /// </summary>
    public abstract class MediaEndpointBrowseViewModel : MediaEndpointViewModel<MediaEndpointNavigationParameters>
    {
        protected MediaEndpointBrowseViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override SessionController CreateSessionController(IUpdateableSessionModel<IMediaDatum> aUpdatableSessionModel, IProxyMediaEndpoint aMediaEndpoint)
        {
            return new SessionBrowseController(iId, aUpdatableSessionModel, aMediaEndpoint, iDatum, new string[] { Mvx.Resolve<ILocalisedTextProvider>().Language }, SessionError);
        }
    }
}
