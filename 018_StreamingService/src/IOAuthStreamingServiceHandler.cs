/*
 * OAuth login contract for a streaming service. It exposes observable login state and username,
 * and the cookie domains involved. Login starts from a login URL or a limited-input flow. It also
 * covers redirect URL parsing, logout, and setting a long-lived token from a token id and refresh
 * token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using StreamingService.OAuth;

namespace StreamingService
{
    public interface IOAuthStreamingServiceHandler
    {
        IObservable<EOAuthLoginState> State { get; }
        IObservable<string> CurrentUsername { get; }
        IEnumerable<string> CookieDomains { get; }

        string GetLoginUrl();
        Task<LimitedInputFlowDetails> BeginLimitedInputFlow();
        RedirectUrlDetails TryParseRedirectUrl(Uri uri);
        Task Logout();
        Task SetLongLivedToken(string tokenId, string refreshToken);
    }
}
