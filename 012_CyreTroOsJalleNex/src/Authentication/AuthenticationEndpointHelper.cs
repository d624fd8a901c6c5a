using System;
using System.Linq;
using System.Net;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// Builds the account service's sign-in URL and reads the redirect it sends back. With the code
    /// flow the redirect's query carries an authorisation code; without it (the implicit flow) the
    /// fragment carries the access token itself. Either way the redirect must carry the csrf state
    /// the URL was built with.
    /// </summary>
    public static class AuthenticationEndpointHelper
    {
        public static string CreateAuthEndpointUrl(string aAuthEndpoint, string aCsrfToken, string aClientId, string aRedirectUrl,
                                                   bool aUseCodeFlow, Guid aNonce, string[] aScopes)
        {
            return aAuthEndpoint + "?client_id=" + Uri.EscapeDataString(aClientId) +
                   "&redirect_uri=" + Uri.EscapeDataString(aRedirectUrl) +
                   "&response_type=" + (aUseCodeFlow ? "code" : "token") +
                   "&scope=" + Uri.EscapeDataString(string.Join(" ", aScopes)) +
                   "&state=" + Uri.EscapeDataString(aCsrfToken) +
                   "&nonce=" + aNonce.ToString("N");
        }

        /// <summary>
        /// The code (or access token) from a redirect to aRedirectUrl with the given csrf state; null
        /// for any other address, another state, or no code.
        /// </summary>
        public static string ParseAuthRedirectForAccessCode(Uri aUri, string aCsrfToken, string aRedirectUrl, bool aUseCodeFlow)
        {
            if (!string.Equals(aUri.GetLeftPart(UriPartial.Path), aRedirectUrl, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var parameters = (aUseCodeFlow ? aUri.Query : aUri.Fragment).TrimStart('?', '#')
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : string.Empty);

            string state, code;
            if (!parameters.TryGetValue("state", out state) || state != aCsrfToken)
            {
                return null;
            }
            return parameters.TryGetValue(aUseCodeFlow ? "code" : "access_token", out code) && code.Length > 0 ? code : null;
        }
    }
}
