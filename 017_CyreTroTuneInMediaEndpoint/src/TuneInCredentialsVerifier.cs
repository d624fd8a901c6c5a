/*
 * Checks a TuneIn username and password by calling the Account.ashx auth method on a private
 * HttpClient, which has a 30-second timeout and a base address from TuneInSessionOptions. The JSON
 * reply's head status decides the bool result: faults are logged and both faults and cancellations
 * return false. One token source covers every verification, so Dispose cancels all pending checks
 * before disposing the client.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;

using ohLog;

namespace CyreTro.TuneIn.MediaEndpoint
{
    public class TuneInCredentialsVerifier : ICredentialsVerifier, IDisposable
    {
        const string kVerificationMethod = "Account.ashx";

        readonly ILog log;
        readonly string partnerId;
        readonly HttpClient httpClient;
        readonly CancellationTokenSource cancellationTokenSource;

        public TuneInCredentialsVerifier(IHttpClientFactory httpClientFactory, string partnerId, ILog log)
        {
            this.log = log;
            this.partnerId = partnerId;
            cancellationTokenSource = new CancellationTokenSource();
            httpClient = httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            httpClient.BaseAddress = new Uri(TuneInSessionOptions.kBaseUri);
        }

        public Task<bool> Verify(string username, string password)
        {
            var usernameEscaped = Uri.EscapeDataString(username);
            var passwordEscaped = Uri.EscapeDataString(password);

            // Escaping keeps reserved characters in credentials from splitting the query; for
            // example, a password "a&b" is sent as "a%26b". partnerId is inserted as is.
            var query = $"{kVerificationMethod}?c=auth&partnerId={partnerId}&username={usernameEscaped}&password={passwordEscaped}&render=json";

            // The continuation is given the same token, so after Dispose a pending Verify task
            // ends cancelled instead of returning false.
            return httpClient.GetObjectFrom<VerifyResponse>(query, cancellationTokenSource.Token)
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException, so the log shows the
                        // underlying HTTP or parsing error.
                        log.With(nameof(TuneInCredentialsVerifier), nameof(Verify)).Write("Failed to verify TuneIn credentials", t.Exception.GetBaseException());
                    }

                    if (t.IsCanceled || t.IsFaulted)
                    {
                        return false;
                    }

                    // Only a head status of exactly 200 counts as verified; any other status
                    // returns false.
                    return t.Result.Head.Status == 200;
                }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Only the head of the reply is read; other fields are ignored during deserialization.
        /// </summary>
        class VerifyResponse
        {
            public Head Head { get; set; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                httpClient.CancelPendingRequests();
                httpClient.Dispose();
            }
        }
    }
}
