/*
 * Credentials carrying an OAuth token id and that token's current state.
 */
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    public interface IOAuthCredentials : ICredentials
    {
        string TokenId { get; }
        EOAuthTokenState TokenState { get; }
    }
}
