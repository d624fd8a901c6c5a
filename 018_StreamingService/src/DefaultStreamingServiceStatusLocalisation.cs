/*
 * Supplies the user-visible status strings for streaming services. Each method asks the optional
 * text provider for the key "StreamingService." plus a name, passing an English default. If there
 * is no provider, or it returns null, the same English literal is used, so a string always comes
 * back. Methods that take an argument insert it into the {0} placeholder with string.Format, after
 * the lookup.
 */
using CyreTro.Os.App;
using timer = System.Timers.Timer;

namespace StreamingService
{
	public class DefaultStreamingServiceStatusLocalisation : IStreamingServiceStatusLocalisation
	{
		private readonly ILocalisedTextProvider textProvider;

		/// <summary>
		/// The provider is optional. Leaving it null, as factories do when their own textProvider
		/// argument is omitted, gives English text for every status.
		/// </summary>
		public DefaultStreamingServiceStatusLocalisation(ILocalisedTextProvider textProvider = null)
		{
			this.textProvider = textProvider;
		}

		/// <summary>
		/// The key prefix comes from nameof(StreamingService), which gives "StreamingService", so
		/// this method looks up "StreamingService.FindingService". Renaming the namespace changes
		/// every key in this class.
		/// </summary>
		public string FindingService() => textProvider?.Text($"{nameof(StreamingService)}.FindingService", "Finding service") ?? "Finding service";
		public string Subscribing() => textProvider?.Text($"{nameof(StreamingService)}.Subscribing", "Subscribing") ?? "Subscribing";
		/// <summary>
		/// Here the key, SubscriptionNotEnabled, does not match the method name, so translations
		/// must be stored under the key and not the method name.
		/// </summary>
		public string SubscriptionDisabled() => textProvider?.Text($"{nameof(StreamingService)}.SubscriptionNotEnabled", "Subscription not enabled") ?? "Subscription not enabled";
		/// <summary>
		/// The translated text is used as a format string. It must keep {0} and must not reference
		/// {1} or higher, or string.Format throws FormatException. aCredentials is dereferenced for
		/// Status, so a null argument throws.
		/// </summary>
		public string AwaitingToken(IPasswordCredentials aCredentials) => string.Format(textProvider?.Text($"{nameof(StreamingService)}.AwaitingToken", "Awaiting user token: {0}") ?? "Awaiting user token: {0}", aCredentials.Status);
		public string InvalidLogin() => textProvider?.Text($"{nameof(StreamingService)}.InvalidLogin", "Invalid username and password combination") ?? "Invalid username and password combination";
		public string LoggingIn() => textProvider?.Text($"{nameof(StreamingService)}.LoggingIn", "Logging in") ?? "Logging in";
		/// <summary>
		/// The message is inserted verbatim into {0}; a null aMessage formats as an empty string.
		/// </summary>
		public string LoginError(string aMessage) => string.Format(textProvider?.Text($"{nameof(StreamingService)}.LoginError", "Login error: {0}") ?? "Login error: {0}", aMessage);
		public string LoginErrorWithRetry(string aMessage) => string.Format(textProvider?.Text($"{nameof(StreamingService)}.LoginErrorWithRetry", "Login error: {0}, retry scheduled.") ?? "Login error: {0}, retry scheduled.", aMessage);
		public string LoginTimeout() => textProvider?.Text($"{nameof(StreamingService)}.LoginTimeout", "Login timed out") ?? "Login timed out";
		public string NoCredentials() => textProvider?.Text($"{nameof(StreamingService)}.NoCredentials", "Username or password not provided") ?? "Username or password not provided";
		public string CredentialsDisabled() => textProvider?.Text($"{nameof(StreamingService)}.CredentialsDisabled", "Credentials service not enabled") ?? "Credentials service not enabled";
		public string CredentialsUnavailable() => textProvider?.Text($"{nameof(StreamingService)}.CredentialsUnavailable", "Credentials service unavailable") ?? "Credentials service unavailable";
		public string AwaitingCredentials() => textProvider?.Text($"{nameof(StreamingService)}.AwaitingCredentials", "Loading credentials service") ?? "Loading credentials service";
		public string Disposed() => textProvider?.Text($"{nameof(StreamingService)}.Disposed", "Disposed") ?? "Disposed";
		/// <summary>
		/// For example, with no provider, Authenticated("sam") returns "Logged in as sam".
		/// </summary>
		public string Authenticated(string aUser) => string.Format(textProvider?.Text($"{nameof(StreamingService)}.Authenticated", "Logged in as {0}") ?? "Logged in as {0}", aUser);
		public string AnonymousBrowsing(string aUser) => textProvider?.Text($"{nameof(StreamingService)}.AnonymousBrowsing", "Anonymous browsing - favourites not available") ?? "Anonymous browsing - favourites not available";
		public string PlaylistSourceUnavailable() => textProvider?.Text($"{nameof(StreamingService)}.PlaylistSourceUnavailable", "Playlist source is not available on this system") ?? "Playlist source is not available on this system";
		public string Available() => textProvider?.Text($"{nameof(StreamingService)}.Available", "Available") ?? "Available";
		public string OAuthNotLoggedIn() => textProvider?.Text($"{nameof(StreamingService)}.OAuthNotLoggedIn", "Requires login") ?? "Requires login";
		public string OAuthTokenExpired() => OAuthNotLoggedIn();	// OAuthTokenExpired triggers re-login so same as OAuthNotLoggedIn
		/// <summary>
		/// This has the same English default as LoggingIn but its own key, so the two can be
		/// translated differently.
		/// </summary>
		public string RefreshingOAuthToken() => textProvider?.Text($"{nameof(StreamingService)}.RefreshingOAuthToken", "Logging in") ?? "Logging in";
		public string Unsupported() => textProvider?.Text($"{nameof(StreamingService)}.Unsupported", "Service unsupported") ?? "Service unsupported";
		/// <summary>
		/// This shares the "Requires login" default with OAuthNotLoggedIn but is looked up under
		/// its own key.
		/// </summary>
		public string NotLoggedIn() => textProvider?.Text($"{nameof(StreamingService)}.NotLoggedIn", "Requires login") ?? "Requires login";
		public string ServiceDisabled() => textProvider?.Text($"{nameof(StreamingService)}.ServiceDisabled", "Service disabled") ?? "Service disabled";
		public string WaitingForRoom() => textProvider?.Text($"{nameof(StreamingService)}.WaitingForRoom", "Waiting for room") ?? "Waiting for room";
		public string InternalError() => textProvider?.Text($"{nameof(StreamingService)}.InternalError", "Something went wrong. Please try again. If you repeatedly see this issue then please contact our Helpline.") ?? "Something went wrong. Please try again. If you repeatedly see this issue then please contact our Helpline.";
		public string NotAssociated() => textProvider?.Text($"{nameof(StreamingService)}.NotAssociated", "System not assoicated to Peldevio account") ?? "System not assoicated to Peldevio account";
	}

}
