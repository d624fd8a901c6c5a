using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// The account service's token endpoint: exchanges an authorisation code, or renews a refresh
    /// token, for a new pair of tokens.
    /// </summary>
    public interface ITokenEndpoint
    {
        Task<RefreshTokenResponse> GetRefreshToken(string authCode, CancellationToken cancellationToken);
        Task<RefreshTokenResponse> RenewRefreshToken(string refreshToken, CancellationToken cancellationToken);
    }

    public class RefreshTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
