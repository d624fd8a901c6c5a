/*
 * Logs in to Qobuz through the player's credentials subscription. The subscription authenticator's
 * log-in result is turned into QobuzCredentials, and log-out is passed straight through.
 */
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// Logs in through the player's credentials service. The player's log-in reply is the user token
    /// the app's requests carry.
    /// </summary>
    public class QobuzCredentialsServiceAuthenticator : IStreamingServiceAuthenticator<QobuzCredentials>
    {
        readonly CredentialsSubscriptionAuthenticator iSubscriptionAuthenticator;

        public QobuzCredentialsServiceAuthenticator(IWatchableThread aWatchableThread, RestApi aRestApi, ICredentialsServiceSubscription aCredentialsSubscription)
        {
            // The subscription authenticator does the log-in and log-out work on the given
            // watchable thread.
            iSubscriptionAuthenticator = new CredentialsSubscriptionAuthenticator(aWatchableThread, aCredentialsSubscription);
        }

        public Task<QobuzCredentials> Login(CancellationToken aCancellationToken)
        {
            // IsAuthenticated is true only when LoginResult is non-empty, and the token is copied
            // as-is. If the log-in faults, reading t.Result rethrows, so the returned task faults
            // too. If it is cancelled, or aCancellationToken fires, the continuation does not run
            // and the returned task ends cancelled.
            return iSubscriptionAuthenticator.Login(aCancellationToken)
                .ContinueWith(t => new QobuzCredentials
                {
                    IsAuthenticated = !string.IsNullOrEmpty(t.Result.LoginResult),
                    UserAuthToken = t.Result.LoginResult
                }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
        {
            return iSubscriptionAuthenticator.Logout(aCredentials, aCancellationToken);
        }
    }
}
