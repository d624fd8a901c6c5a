/*
 * Sends the user name and password as query strings of a GET to the service's get_token method and
 * counts them as verified only when the reply carries a non-empty "token" member. The verifier
 * builds its own RestApi on a new HTTP client at construction and disposes it with itself.
 */
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App.HttpClients;

using ohLog;

namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// Checks a user name and password with Calm Radio's own log-in before they are handed to the player.
    /// </summary>
    public class CalmRadioCredentialsVerifier : ICredentialsVerifier
    {
        const string kVerificationMethod = "get_token";

        readonly ILog log;
        readonly RestApi restApi;

        public CalmRadioCredentialsVerifier(IHttpClientFactory httpClientFactory, string baseUri, ILog log)
        {
            this.log = log;
            restApi = new RestApi(baseUri, log, "CalmRadio", new[] { "user", "pass", "token" }, httpClientFactory.CreateClient());
        }

        public Task<bool> Verify(string username, string password)
        {
            var request = RestRequest.Get()
                .WithUrl(kVerificationMethod)
                .AddQueryString("user", username)
                .AddQueryString("pass", password);

            // No caller token is passed, so the request runs until it completes or fails, and the
            // continuation runs on the default scheduler rather than the caller's context.
            return restApi.Execute<JObject>(request, CancellationToken.None)
                .ContinueWith(t =>
                {
                    // A refused log-in faults like a network error; both read as not verified.
                    if (t.IsFaulted)
                    {
                        log.With(nameof(CalmRadioCredentialsVerifier), nameof(Verify)).Write("Failed to verify Calm Radio credentials", t.Exception.GetBaseException());
                        return false;
                    }

                    // IsCanceled is tested first because reading Result of a cancelled task would
                    // throw; a reply with no body, no token or an empty token also reads as false.
                    return !t.IsCanceled && !string.IsNullOrEmpty((string)t.Result.Data?["token"]);
                }, TaskScheduler.Default);
        }

        public void Dispose()
        {
            restApi.Dispose();
        }
    }
}
