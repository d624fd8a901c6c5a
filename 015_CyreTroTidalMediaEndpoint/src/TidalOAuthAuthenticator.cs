/*
 * Turns the player's stored OAuth access token into TidalCredentials by asking the TIDAL sessions
 * resource which user and country the token belongs to.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTro.MediaEndpoint.Support;
using StreamingService.OAuth;

namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// Logs in with the access token of the player's OAuth credentials: the session it names gives
    /// the user id and country. Logging out clears the credentials.
    /// </summary>
    public class TidalOAuthAuthenticator : IStreamingServiceAuthenticator<TidalCredentials>
    {
        private readonly IRestApi iRestApi;
        private readonly IOAuthCredentialsSubscription iSubscription;

        public TidalOAuthAuthenticator(IRestApi aRestApi, IOAuthCredentialsSubscription aSubscription)
        {
            iRestApi = aRestApi;
            iSubscription = aSubscription;
        }

        public async Task<TidalCredentials> Login(CancellationToken aCancellationToken)
        {
            var accessToken = await iSubscription.GetAccessToken(aCancellationToken).ConfigureAwait(false);
            // The relative URL "sessions" resolves against the REST client's base. The token goes
            // in a Bearer Authorization header and is the same token later kept in the
            // credentials.
            var request = RestRequest.Get().WithUrl("sessions").AddHeader("Authorization", "Bearer " + accessToken);
            var session = (await iRestApi.Execute<JObject>(request, aCancellationToken).ConfigureAwait(false)).Data;

            // A reply without userId or countryCode gives null for that field, because casting a
            // missing JToken to string yields null.
            return new TidalCredentials
            {
                IsAuthenticated = true,
                UserId = (string)session["userId"],
                CountryCode = (string)session["countryCode"],
                TokenType = ETidalCredentialType.OAuth,
                AccessToken = accessToken
            };
        }

        public Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken)
        {
            // The credentials passed in and the cancellation token are not used; clearing the
            // subscription is the whole logout.
            return iSubscription.Clear();
        }
    }
}
