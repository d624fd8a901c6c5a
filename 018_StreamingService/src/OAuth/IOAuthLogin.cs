/*
 * Disposable login session offering a login URL, a limited-input flow, redirect URL parsing and
 * the cookie domains involved.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace StreamingService.OAuth
{
    public interface IOAuthLogin : IDisposable
    {
        IEnumerable<string> CookieDomains { get; }
        string GetLoginUrl();
        Task<LimitedInputFlowDetails> BeginLimitedInputFlow();
        RedirectUrlDetails TryParseRedirectUrl(Uri uri);
    }
}
