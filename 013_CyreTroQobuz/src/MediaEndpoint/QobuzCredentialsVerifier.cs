/*
 * Checks a Qobuz user name and password with a GET to the user/login method through a RestApi the
 * verifier owns. A reply carrying a non-empty user_auth_token counts as verified, and any fault or
 * cancellation counts as not verified. Dispose releases the RestApi.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App.HttpClients;

using ohLog;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// Checks a user name and password with Qobuz's own log-in before they are handed to the player.
    /// </summary>
    public class QobuzCredentialsVerifier : ICredentialsVerifier
    {
        const string kVerificationMethod = "user/login";

        readonly ILog log;
        readonly string appId;
        readonly RestApi restApi;

        public QobuzCredentialsVerifier(IHttpClientFactory httpClientFactory, string appId, ILog log)
        {
            this.log = log;
            this.appId = appId;
            // One client is created for the verifier's whole life and released through restApi in
            // Dispose.
            restApi = new RestApi(QobuzSessionOptions.kDefaultBaseUri, log, "Qobuz", httpClientFactory.CreateClient());
        }

        public Task<bool> Verify(string username, string password)
        {
            // The credentials and the app id travel as query-string parameters of a GET.
            var request = RestRequest.Get()
                .WithUrl(kVerificationMethod)
                .AddQueryString("username", username)
                .AddQueryString("password", password)
                .AddQueryString("app_id", appId);

            // With CancellationToken.None the request can't be cancelled from here. The
            // continuation runs on the default scheduler, not the caller's context.
            return restApi.Execute<JObject>(request, CancellationToken.None)
                .ContinueWith(t =>
                {
                    // A refused log-in (401) faults like a network error; both read as not verified.
                    if (t.IsFaulted)
                    {
                        log.With(nameof(QobuzCredentialsVerifier), nameof(Verify)).Write("Failed to verify Qobuz credentials", t.Exception.GetBaseException());
                        return false;
                    }

                    // The cancelled check comes first, so t.Result is never read on a cancelled
                    // task. A null Data or a missing or empty token yields false.
                    return !t.IsCanceled && !string.IsNullOrEmpty((string)t.Result.Data?["user_auth_token"]);
                }, TaskScheduler.Default);
        }

        public void Dispose()
        {
            restApi.Dispose();
        }
    }
}
