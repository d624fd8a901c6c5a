/*
 * Persists each service's token details as one JSON array, encrypted under the key
 * "serviceId.Store". A service with nothing saved falls back to a serialised empty list, so
 * GetTokens yields an empty sequence.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using peldevioSettings;

namespace StreamingService.OAuth
{
	public class OAuthTokenSecureStorage : IOAuthTokenSecureStorage
	{
		readonly ISecureSettings settings;

		public OAuthTokenSecureStorage(ISecureSettings settings)
		{
			this.settings = settings;
		}

		public void SetTokens(string serviceId, IEnumerable<OAuthTokenDetails> tokens)
		{
			settings.AddOrUpdateValueEncrypted($"{serviceId}.Store", JsonConvert.SerializeObject(tokens));
		}

		public IEnumerable<OAuthTokenDetails> GetTokens(string serviceId)
		{
			return JsonConvert.DeserializeObject<IEnumerable<OAuthTokenDetails>>(settings.GetValueOrDefaultDecrypted($"{serviceId}.Store", JsonConvert.SerializeObject(new List<OAuthTokenDetails>())));
		}
	}
}
