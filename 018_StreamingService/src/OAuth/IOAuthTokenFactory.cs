/*
 * Builds IOAuthToken instances, either from a raw token with an id and username or from stored
 * details.
 */
using CyreTro.MediaEndpoint.Support;

namespace StreamingService.OAuth
{
    public interface IOAuthTokenFactory
    {
        IOAuthToken Create(CyreTro.MediaEndpoint.Support.OAuthToken token, string tokenId, string username);
        IOAuthToken Create(OAuthTokenDetails details);
    }
}
