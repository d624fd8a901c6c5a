/*
 * Holds one account's access and refresh tokens and renews the access token when it expires.
 * Expiry is detected by a timer armed from each token's lifetime, or on demand in GetAccessToken.
 * Both paths go through DoRefreshToken, which lets concurrent callers share one in-flight fetch.
 * GetNewToken then looks up the username and stores the result. lockObject guards the mutable
 * token fields. State changes are published on the watchable thread, and refresh-token changes
 * through RefreshTokenSubject, which the registry uses to persist.
 */
using System;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace StreamingService.OAuth
{
	class OAuthToken : IOAuthToken
	{
		readonly object lockObject;
		readonly ILog log;
		
		readonly SafeTimer expiryTimer;
		readonly IWatchableThread thread;
		readonly DisposeHandler disposeHandler;
		readonly IOAuthLoginHandler loginHandler;
		readonly CancellationTokenSource cancellationTokenSource;
		readonly Watchable<EOAuthTokenState> watchableTokenState;
		readonly BehaviorSubject<string> refreshTokenSubject;

		Task currentFetchTask;
		
		/// <summary>
		/// TokenExpired starts true when no access token is supplied. The details-based constructor
		/// passes null, so a restored token always starts expired.
		/// </summary>
		OAuthToken(
			ILog log,
			IWatchableThread thread,
			IOAuthLoginHandler loginHandler,
			string serviceId,
			string tokenId,
			string initialRefreshToken,
			string initialAccessToken,
			string initialUsername)
		{
			this.log = log;
			this.thread = thread;
			this.loginHandler = loginHandler;
			this.ServiceId = serviceId;
			this.TokenId = tokenId;
			this.RefreshToken = initialRefreshToken;
			this.AccessToken = initialAccessToken;
			this.Username = initialUsername;

			lockObject = new object();
			disposeHandler = new DisposeHandler();
			expiryTimer = new SafeTimer(OnTimerExpired);
			cancellationTokenSource = new CancellationTokenSource();
			watchableTokenState = new Watchable<EOAuthTokenState>(this.thread, "TokenState", EOAuthTokenState.NoToken);
			refreshTokenSubject = new BehaviorSubject<string>(initialRefreshToken);
			TokenExpired = string.IsNullOrEmpty(initialAccessToken);
			FetchInProgress = false;
		}

		public OAuthToken(
			ILog log,
			IWatchableThread thread,
			IOAuthLoginHandler loginHandler,
			CyreTro.MediaEndpoint.Support.OAuthToken oAuthToken,
			string serviceId, 
			string tokenId, 
			string initialUsername)
		: this(log, thread, loginHandler, serviceId, tokenId, oAuthToken.RefreshToken, oAuthToken.AccessToken, initialUsername)
		{
			this.TokenExpired = false;
			// This arms the expiry timer from the token's lifetime and reports TokenPresent, so a
			// freshly fetched token starts valid without a network call.
			this.UpdateTokenDetails(oAuthToken, initialUsername);
			UpdateTokenState();
		}

		public OAuthToken(
			ILog log,
			IWatchableThread thread,
			IOAuthLoginHandler loginHandler,
			OAuthTokenDetails details)
		: this(log, thread, loginHandler, details.ServiceId, details.TokenId, details.RefreshToken, null, details.Username)
		{
			// With no access token the token is expired, so UpdateTokenState starts a refresh
			// right away using the stored refresh token.
			UpdateTokenState();
		}

		public IObservable<string> RefreshTokenSubject { get { return refreshTokenSubject; } }

		public string ServiceId { get; private set; }
		public string Username { get; private set; }
		public string TokenId { get; private set; }

		public IWatchable<EOAuthTokenState> TokenState { get { return watchableTokenState; } }

		public string RefreshToken { get; set; }
		string AccessToken { get; set; }
		bool TokenExpired { get; set; }

		bool FetchInProgress { get; set; }

		public Task<string> GetAccessToken(CancellationToken cancellationToken)
		{
			lock (lockObject)
			{
				if (!TokenExpired)
				{
					log.With("OAuthToken", "GetAccessToken").Write($"{ServiceId} => Token valid, returning happily.");
					return Task.FromResult(AccessToken);
				}
				
				log.With("OAuthToken", "GetAccessToken").Write($"{ServiceId} => Token has expired. Attempting to refresh...");
				// The continuation runs whether the refresh succeeded or failed. On failure it
				// yields whatever AccessToken still holds, such as the old value or an empty
				// string after Clear.
				return DoRefreshToken().ContinueWith(_ => AccessToken);
			}
		}

		public Task Clear()
		{
			log.With("OAuthToken", "Clear").Write($"{ServiceId} => Token cleared.");
			lock (lockObject)
			{
				Username = string.Empty;
				AccessToken = string.Empty;
				RefreshToken = string.Empty;
				TokenExpired = true;
				expiryTimer.Cancel();
			}

			// This is published outside the lock. The registry's watcher reacts by persisting the
			// token list.
			refreshTokenSubject.OnNext(RefreshToken);
			ReportState(EOAuthTokenState.NoToken);
			
			return Task.FromResult(true);
		}

		void UpdateTokenState()
		{
			if (string.IsNullOrEmpty(RefreshToken))
			{
				ReportState(EOAuthTokenState.NoToken);
			}

			if (TokenExpired)
			{
				DoRefreshToken();
				return;
			}

			ReportState(EOAuthTokenState.TokenPresent);
		}

		void UpdateTokenDetails(CyreTro.MediaEndpoint.Support.OAuthToken token, string username)
		{
			var isRefreshTokenChanged = false;
			lock (lockObject)
			{
				AccessToken = token.AccessToken;
				// An empty or unchanged refresh token in the response keeps the current one, so
				// the subject fires only on a real change.
				if (!string.IsNullOrEmpty(token.RefreshToken) && RefreshToken != token.RefreshToken)
				{
					RefreshToken = token.RefreshToken;
					isRefreshTokenChanged = true;
				}
				Username = username;
				TokenExpired = false;
				FetchInProgress = false;
				// Expiry is in seconds. For example, 3600 arms the timer for 3,600,000 ms.
				expiryTimer.FireIn(token.Expiry*1000);
			}

			if (isRefreshTokenChanged)
			{
				refreshTokenSubject.OnNext(RefreshToken);
			}

			var refreshTokenChanged = isRefreshTokenChanged ? "Yes" : "No";
			log.With("OAuthToken", "UpdateTokenDetails").Write($"{ServiceId} => OAuth token updated. Expires in: {token.Expiry}s. Did refresh tokens change? {refreshTokenChanged}");
			ReportState(EOAuthTokenState.TokenPresent);
		}

		void ReportState(EOAuthTokenState state)
		{
		    var currentState = state;
			// The state is applied on the watchable thread. Updates scheduled after disposeHandler
			// is disposed are dropped.
			thread.ScheduleWhenNotDisposed(disposeHandler, () => watchableTokenState.Update(currentState));
		}

		Task DoRefreshToken()
        {
		    lock (lockObject)
		    {
		        // A caller arriving during a fetch gets the task already running instead of
		        // sending a second request.
		        if (FetchInProgress)
		        {
		            return currentFetchTask;
		        }

		        FetchInProgress = true;
		    }

		    var fetchTask = loginHandler.FetchAccessToken(RefreshToken, cancellationTokenSource.Token);
			return GetNewToken(fetchTask);
		}

		Task GetNewToken(Task<CyreTro.MediaEndpoint.Support.OAuthToken> fetchTask)
		{
			ReportState(EOAuthTokenState.TokenRefreshInProgress);

			// ContinueWith with an async lambda yields a Task<Task>; unwrapped, the stored task
			// completes when the username lookup and the token update end.
			currentFetchTask = fetchTask.ContinueWith<Task>(async t => {

				lock (lockObject)
				{
                    // The flag is cleared before the outcome is checked, so a later expiry or
                    // GetAccessToken can start a new fetch even if this one failed.
                    FetchInProgress = false;
				}

				// On failure TokenExpired stays true, so the next GetAccessToken or timer expiry
				// tries again.
				if (t.IsFaulted)
                {
                    log.With("OAuthToken", "GetNewToken").Write($"{ServiceId} => Failed to fetch an access token.", t.Exception.GetBaseException());
                    ReportState(EOAuthTokenState.TokenExpired);
                    return;
				}

				var incomingToken = t.Result;
				try
				{
					var username = await loginHandler.GetUsernameForToken(incomingToken.AccessToken, cancellationTokenSource.Token);
					UpdateTokenDetails(incomingToken, username);
				}
				catch(Exception e)
				{
					log.With("OAuthToken", "GetNewToken").Write($"{ServiceId} => AccessToken correctly fetched, but unable to obtain username. Perhaps incorrect scopes have been requested?", e);
					// When the username lookup fails, the fetched token is not stored, so the
					// previous values and expired flag remain.
					ReportState(EOAuthTokenState.TokenExpired);
				}
			}, cancellationTokenSource.Token).Unwrap();

			return currentFetchTask;
		}

		void OnTimerExpired()
		{
			log.With("OAuthToken", "OnTimerExpired").Write($"{ServiceId} => Token has expired. Fetching a new one.");
			lock (lockObject)
			{
				// Setting the flag under the lock makes concurrent GetAccessToken calls take the
				// refresh path.
				TokenExpired = true;
			}
			DoRefreshToken();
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
				// The dispose handler goes first so no further state updates are scheduled.
				// Cancelling then stops pending fetches and username lookups before the source is
				// disposed.
				disposeHandler.Dispose();
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();
				expiryTimer.Cancel();
				expiryTimer.Dispose();
				watchableTokenState.Dispose();
			}
		}
	}
}
