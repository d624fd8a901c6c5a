/*
 * Supplies the status text shown for each service situation. Examples include finding the service,
 * logging in, login errors, expired or refreshing OAuth tokens, waiting for a room, and
 * unsupported devices. Most methods take no arguments; a few insert a user name, an error message
 * or password credentials into their text. RalvivelBackedStreamingService picks one of these texts
 * to go with each state it moves to.
 */
using CyreTro.Os.App;

namespace StreamingService
{
    public interface IStreamingServiceStatusLocalisation
    {
        string AnonymousBrowsing(string aUser);
        string Authenticated(string aUser);
        string Available();
        string AwaitingCredentials();
        string AwaitingToken(IPasswordCredentials aCredentials);
        string CredentialsDisabled();
        string CredentialsUnavailable();
        string Disposed();
        string FindingService();
        string InvalidLogin();
        string LoggingIn();
        string LoginError(string aMessage);
        string LoginErrorWithRetry(string aMessage);
        string LoginTimeout();
        string NoCredentials();
        string Subscribing();
        string SubscriptionDisabled();
        string PlaylistSourceUnavailable();
        string OAuthNotLoggedIn();
        string OAuthTokenExpired();
        string RefreshingOAuthToken();
        string Unsupported();
        string NotLoggedIn();
        string ServiceDisabled();
        string WaitingForRoom();
        string NotAssociated();
        string InternalError();
    }
}
