/*
 * Turns a credentials-subscription login into TuneIn credentials. Login delegates to a
 * CredentialsSubscriptionAuthenticator built from the same watchable thread and subscription. On
 * the default scheduler, it then deserializes the JSON in the login's Data field into
 * TuneInCredentials. Logout passes straight through to that same authenticator.
 */
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.TuneIn.MediaEndpoint
{
    public class TuneInCredentialsServiceAuthenticator : IStreamingServiceAuthenticator<TuneInCredentials>
	{
        readonly IWatchableThread iWatchableThread;
		readonly ICredentialsServiceSubscription iCredentialsSubscription;
		readonly CredentialsSubscriptionAuthenticator iSubscriptionAuthenticator;

        public TuneInCredentialsServiceAuthenticator(
            IWatchableThread aWatchableThread
            , ICredentialsServiceSubscription aCredentialsSucscription
        )
        {
            iWatchableThread = aWatchableThread;
            iWatchableThread.Assert();
            iCredentialsSubscription = aCredentialsSucscription;
            iSubscriptionAuthenticator = new CredentialsSubscriptionAuthenticator(iWatchableThread, iCredentialsSubscription);
        }

        public Task<TuneInCredentials> Login(CancellationToken aCancellationToken)
		{
			return iSubscriptionAuthenticator.Login(aCancellationToken)
                .ContinueWith(
					t =>
					{
						// Rethrowing the AggregateException faults the returned task, so callers
						// see the login failure instead of credentials built from an empty result.
						// NotOnCanceled makes a cancelled login, or a cancelled token, cancel this
						// task without running the lambda.
						if (t.IsFaulted)
						{
							throw t.Exception;
						}

						Do.Assert(t.Result.LoginResult != null);
						Do.Assert(t.Result.Data != null);

                        // Data must be a JSON object whose fields map onto TuneInCredentials.
                        var loginInfo = JsonConvert.DeserializeObject<TuneInCredentials>(t.Result.Data);

                        return loginInfo;
					}
					, aCancellationToken
					, TaskContinuationOptions.NotOnCanceled
					, TaskScheduler.Default
				);
		}

		public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
		{
			return iSubscriptionAuthenticator.Logout(aCredentials, aCancellationToken);
		}
	}
}
