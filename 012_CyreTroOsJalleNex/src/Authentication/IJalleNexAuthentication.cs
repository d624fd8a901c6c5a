using System;
using CyreTro.Os.App;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// The user's sign-in to the account service: the current status, signing in with the token
    /// from the sign-in redirect, signing out, and renewing a token the service has refused.
    /// </summary>
    public interface IJalleNexAuthentication : IDisposable
    {
        IWatchable<IAuthenticationStatus> Status { get; }
        void Login(string aAccessToken);
        void Logout();
        void TryRenewToken();
    }

    public interface IAuthenticationStatus : IEquatable<IAuthenticationStatus>
    {
        string BearerToken { get; }
        string Email { get; }
        bool IsLoggedIn { get; }
        string RefreshToken { get; }
        string UserId { get; }
    }

    /// <summary>
    /// A signed-in user has a bearer token; the empty constructor gives the signed-out status.
    /// </summary>
    public class AuthenticationStatus : IAuthenticationStatus
    {
        public AuthenticationStatus()
        {
        }

        public AuthenticationStatus(string aBearerToken, string aRefreshToken, string aUserId, string aEmail)
        {
            BearerToken = aBearerToken;
            RefreshToken = aRefreshToken;
            UserId = aUserId;
            Email = aEmail;
        }

        public string BearerToken { get; private set; }
        public string Email { get; private set; }
        public bool IsLoggedIn { get { return !string.IsNullOrEmpty(BearerToken); } }
        public string RefreshToken { get; private set; }
        public string UserId { get; private set; }

        public bool Equals(IAuthenticationStatus aOther)
        {
            return aOther != null && aOther.BearerToken == BearerToken && aOther.RefreshToken == RefreshToken &&
                   aOther.UserId == UserId && aOther.Email == Email;
        }
    }
}
