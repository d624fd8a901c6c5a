/*
 * Adapts the credentials-service log-in into CalmRadioCredentials. The player's log-in reply
 * becomes the session id, the user name given at construction becomes the user id, and log-out is
 * handed straight to the subscription authenticator.
 */
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// Logs in through the player's credentials service. The player's log-in reply is the session
    /// token that, with the user name, the favourites calls carry.
    /// </summary>
    public class CalmRadioCredentialsServiceAuthenticator : IStreamingServiceAuthenticator<CalmRadioCredentials>
    {
        readonly CredentialsSubscriptionAuthenticator iSubscriptionAuthenticator;
        readonly string iUsername;

        public CalmRadioCredentialsServiceAuthenticator(IWatchableThread aWatchableThread, ICredentialsServiceSubscription aCredentialsSubscription, string aUsername)
        {
            iSubscriptionAuthenticator = new CredentialsSubscriptionAuthenticator(aWatchableThread, aCredentialsSubscription);
            iUsername = aUsername;
        }

        public Task<CalmRadioCredentials> Login(CancellationToken aCancellationToken)
        {
            // The credentials count as signed in only when the reply is non-empty; an empty reply
            // still yields credentials, marked unauthenticated. If the log-in faults, reading
            // t.Result rethrows, so the returned task faults. If the log-in is cancelled, or the
            // token is cancelled first, the continuation is skipped and the returned task ends
            // cancelled.
            return iSubscriptionAuthenticator.Login(aCancellationToken)
                .ContinueWith(t => new CalmRadioCredentials
                {
                    IsAuthenticated = !string.IsNullOrEmpty(t.Result.LoginResult),
                    SessionId = t.Result.LoginResult,
                    UserId = iUsername
                }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
        {
            return iSubscriptionAuthenticator.Logout(aCredentials, aCancellationToken);
        }
    }
}
