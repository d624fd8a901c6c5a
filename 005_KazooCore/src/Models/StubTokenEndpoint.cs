/*
 * Fills the token endpoint contract without doing any work: getting a refresh token from an auth
 * code and renewing one both throw NotSupportedException when called.
 */
using System;
using CyreTro.Os.JalleNex.Authentication;
using System.Threading.Tasks;
using System.Threading;

namespace Kazoo.Core.Models
{
    internal class StubTokenEndpoint : ITokenEndpoint
    {
        public Task<RefreshTokenResponse> GetRefreshToken(string authCode, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<RefreshTokenResponse> RenewRefreshToken(string refreshToken, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
