using CyreTro.MediaEndpoint.Support;
using StreamingService.OAuth;

namespace StreamingService.Ralvivel
{
    /// <summary>
    /// Construction parameters for a service backed by Ralvivel. They carry the preferred login
    /// method and the factories used for OAuth or username and password endpoints.
    /// </summary>
    class RalvivelBackedStreamingServiceConstructionParams : StreamingServiceConstructionParams2
    {
        public RalvivelBackedStreamingServiceConstructionParams(string serviceId, IStreamingServiceStatusLocalisation statusLocalisation)
		: base(serviceId, statusLocalisation)
        {
        }

        public EPreferredLoginMethod ServiceLoginMethod { get; set; }
        public OAuthBackedEndpointFactory OAuthBackedEndpointFactory { get; set; }
        public UsernamePasswordBackedEndpointFactory UsernamePasswordBackedEndpointFactory { get; set; }
        public RalvivelBackedStreamingService.LoginHandlerFactory LoginHandlerFactory { get; set; }
	}
}
