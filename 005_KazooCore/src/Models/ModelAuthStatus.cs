/*
 * Pairs an authentication status with a URI, and supplies a signed-out status whose string
 * properties return empty strings and whose IsLoggedIn is false.
 */
using CyreTro.Os.JalleNex.Authentication;

namespace Kazoo.Core.Models
{
    internal class ModelAuthStatus : IModelAuthStatus
    {
        public IAuthenticationStatus AuthStatus { get; set; }
        public string Uri { get; set; }
    }

    internal class AuthenticationStatusEmpty : IAuthenticationStatus
    {
        public string BearerToken
        {
            get { return string.Empty; }
        }

        public string Email
        {
            get { return string.Empty ; }
        }

        public bool IsLoggedIn
        {
            get { return false; }
        }

        public string RefreshToken
        {
            get { return string.Empty ; }
        }

        public string UserId
        {
            get { return string.Empty ; }
        }

        public bool Equals(IAuthenticationStatus other)
        {
            // Equality is by type alone: the class holds no state, so every instance matches every
            // other instance and nothing else.
            return other is AuthenticationStatusEmpty;
        }
    }
}
