/*
 * Persists and reads back the whole list of OAuth token details for each service id.
 */
using System.Collections.Generic;

namespace StreamingService.OAuth
{
    public interface IOAuthTokenSecureStorage
    {
        void SetTokens(string serviceId, IEnumerable<OAuthTokenDetails> tokens);
        IEnumerable<OAuthTokenDetails> GetTokens(string serviceId);
    }
}
