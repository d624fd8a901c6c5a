/*
 * Fetches the signed-in user's id and e-mail with one authenticated GET to the configured URI per
 * call. The bearer token goes in the Authorization header, the status code is logged, and
 * ThrowOnFailure turns 401 or 403 into InvalidTokenException and any other failure into
 * EndpointException. Only then is the JSON body deserialised into UserInfoResponse.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyreTro.Os.App.HttpClients;
using ohLog;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// Reads the signed-in user's id and e-mail from the account service's user-info endpoint.
    /// </summary>
    public class UserInfoEndpoint
    {
        private readonly Uri iUri;
        private readonly IHttpClientFactory iHttpClientFactory;
        private readonly ILog iLog;

        public UserInfoEndpoint(Uri aUri, IHttpClientFactory aHttpClientFactory, ILog aLog)
        {
            iUri = aUri;
            iHttpClientFactory = aHttpClientFactory;
            iLog = aLog.With(nameof(UserInfoEndpoint), nameof(UserInfoEndpoint));
        }

        public async Task<UserInfoResponse> Get(string aBearerToken, CancellationToken aCancellationToken)
        {
            // A fresh client is created per call and disposed when the call ends, including when
            // it throws.
            using (var client = iHttpClientFactory.CreateClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, iUri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", aBearerToken);
                var response = await client.SendAsync(request, aCancellationToken);
                iLog.Write($"Response {response.StatusCode}");
                // The status is checked before the body is read, so an error page is never parsed
                // as user info.
                EndpointException.ThrowOnFailure(response, "UserInfoEndpoint: Get failed.");
                return JsonConvert.DeserializeObject<UserInfoResponse>(await response.Content.ReadAsStringAsync());
            }
        }
    }

    public class UserInfoResponse
    {
        /// <summary>
        /// The token subject claim "sub" becomes UserId. A field missing from the reply stays null.
        /// </summary>
        [JsonProperty("sub")]
        public string UserId { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
