/*
 * Bundles a URI, a user auth code and a task that yields OAuth token details.
 */
using System.Threading.Tasks;

namespace StreamingService.OAuth
{
    public class LimitedInputFlowDetails
    {
        public string Uri { get; set; }
        public string UserAuthCode { get; set; }
        public Task<OAuthTokenDetails> CompletionCallback { get; set; }
    }
}
