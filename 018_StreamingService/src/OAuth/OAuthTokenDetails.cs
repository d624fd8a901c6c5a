/*
 * A serialisable snapshot of a token's service id, token id, refresh token and username. Storage
 * persists it, and it is used to restore a token.
 */
namespace StreamingService.OAuth
{
    public class OAuthTokenDetails
	{
		public OAuthTokenDetails()
		{
		}

		public OAuthTokenDetails(IOAuthToken token)
		{
			ServiceId = token.ServiceId;
			TokenId = token.TokenId;
			RefreshToken = token.RefreshToken;
			Username = token.Username;
		}

		public string ServiceId { get; set; }
		public string TokenId { get; set; }
		public string RefreshToken { get; set; }
		public string Username { get; set; }
	}
}
