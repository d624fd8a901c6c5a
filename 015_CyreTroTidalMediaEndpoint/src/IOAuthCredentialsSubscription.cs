using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    /// <summary>
    /// A player's OAuth credentials for one service: the access token (refreshed when it has
    /// expired), a long-lived token set for the player, and clearing them. Declared here, below the
    /// streaming-service layer that implements it, so the TIDAL authenticator can use it.
    /// </summary>
    public interface IOAuthCredentialsSubscription : ICredentialsSubscription, IDisposable
    {
        Task Clear();
        Task SetLongLivedToken(string tokenId, string refreshToken);
        Task<string> GetAccessToken(CancellationToken cancellationToken);
    }
}
