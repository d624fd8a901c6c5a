/*
 * Builds tokens for one service, supplying the service id, log, watchable thread and login handler
 * it was given. One Create wraps a freshly fetched token, which starts valid. The other restores
 * saved details, which start expired and refresh at once.
 */
using ohLog;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace StreamingService.OAuth
{
	class OAuthTokenFactory : IOAuthTokenFactory
	{
		readonly string serviceId;
		readonly ILog log;
		readonly IWatchableThread thread;
		readonly IOAuthLoginHandler loginHandler;

		public OAuthTokenFactory(string serviceId, ILog log, IWatchableThread thread, IOAuthLoginHandler loginHandler)
		{
			this.serviceId = serviceId;
			this.log = log;
			this.thread = thread;
			this.loginHandler = loginHandler;
		}

		public IOAuthToken Create(CyreTro.MediaEndpoint.Support.OAuthToken token, string tokenId, string username)
		{
			return new OAuthToken(log, thread, loginHandler, token, serviceId, tokenId, username);
		}

		public IOAuthToken Create(OAuthTokenDetails details)
		{
			return new OAuthToken(log, thread, loginHandler, details);
		}
	}
}
