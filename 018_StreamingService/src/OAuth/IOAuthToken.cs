/*
 * Disposable OAuth token for one service and user. It exposes its identifiers and refresh token, a
 * watchable token state and an observable of refresh tokens. It also supports clearing and
 * asynchronous access-token retrieval with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace StreamingService.OAuth
{
    public interface IOAuthToken : IDisposable
    {
        string ServiceId { get; }
        string TokenId { get; }
        string Username { get; }
        string RefreshToken { get; }
        IWatchable<EOAuthTokenState> TokenState { get; }
        Task Clear();
        Task<string> GetAccessToken(CancellationToken cancellationToken);
        IObservable<string> RefreshTokenSubject { get; }
    }
}
