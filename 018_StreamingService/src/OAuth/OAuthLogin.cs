/*
 * Runs one OAuth login for a service, either by the limited-input device-code flow or by the
 * browser redirect flow, and hands each network step to the login handler. Both flows end in
 * CreateToken, which looks up the username, hashes it into a token id, builds the token through
 * the factory and passes it to onTokenCreated. Every handler call shares one cancellation source.
 * Disposing cancels that source and any poller still registered.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;
using StreamingService.Ralvivel;
using ohLog;

namespace StreamingService.OAuth
{
	class OAuthLogin : IOAuthLogin
	{
		readonly string serviceId;
		readonly IOAuthTokenFactory tokenFactory;
		readonly IOAuthLoginHandler loginHandler;
		readonly ILog log;
		readonly CancellationTokenSource cancellationTokenSource;
		readonly Action<IOAuthToken> onTokenCreated;

		CompositeDisposable disposables;
		
		public OAuthLogin(string serviceId, IOAuthTokenFactory tokenFactory, IOAuthLoginHandler loginHandler,ILog log, Action<IOAuthToken> onTokenCreated)
		{
			this.serviceId = serviceId;
			this.tokenFactory = tokenFactory;
			this.loginHandler = loginHandler;
			this.log = log;
			this.onTokenCreated = onTokenCreated;

			disposables = new CompositeDisposable();
			cancellationTokenSource = new CancellationTokenSource();
			// Cancelling through the composite means one Dispose stops pending handler calls as
			// well as pollers added later.
			disposables.Add(Disposable.Create(() => cancellationTokenSource.Cancel()));
		}

		public IEnumerable<string> CookieDomains { get { return loginHandler.CookieDomains; } }

		public async Task<LimitedInputFlowDetails> BeginLimitedInputFlow()
		{
			var lidDetails = await loginHandler.BeginLimitedInputFlow(cancellationTokenSource.Token);
			return new LimitedInputFlowDetails{
				Uri = lidDetails.VerificationUrl,
				CompletionCallback = StartLifPoller(lidDetails.DeviceCode),
				UserAuthCode = lidDetails.UserAuthCode
			};
		}

		async Task<OAuthTokenDetails> StartLifPoller(string deviceCode)
		{
			var poller = new LifPoller(loginHandler, 1000);
			// Adding the poller lets Dispose stop it. It is removed only after Poll succeeds, so a
			// failed poll stays in the composite until disposal.
			disposables.Add(poller);
			try
			{
				var oAuthToken = await poller.Poll(deviceCode);
				disposables.Remove(poller);
				var newToken = await CreateToken(oAuthToken);
				return new OAuthTokenDetails(newToken);
			}
			catch(Exception e)
			{
				log.With("OAuthLogin", "StartLifPoller").Write("Lif Polling Returned with error - OAuth login not successful", e);
				throw;
			}
		}

		public String GetLoginUrl()
		{
			return loginHandler.GetLoginUrl();
		}

		public RedirectUrlDetails TryParseRedirectUrl(Uri uri)
		{
			string code;
			if (loginHandler.TryParseRedirectUrl(uri, out code))
			{
				return new RedirectUrlDetails{
					Success = true,
					CompletionCallback = CompleteRedirectUrl(code)
				};
			}

            // A failed parse still supplies a completion task, already faulted with
            // NotSupportedException, so awaiting callers get an exception rather than null.
            return new RedirectUrlDetails{
				Success = false,
				CompletionCallback = Task.FromException<OAuthTokenDetails>(new NotSupportedException())
			};
		}

		async Task<OAuthTokenDetails> CompleteRedirectUrl(string loginCode)
		{
			try
			{
				var token = await loginHandler.GetInitialToken(loginCode, cancellationTokenSource.Token);
				var newToken = await CreateToken(token);
				return new OAuthTokenDetails(newToken);
			}
			catch(Exception e)
			{
				log.With("OAuthLogin", "CompleteRedirectUrl").Write("CompleteRedirectUrl returned with error - OAuth login not successful", e);
				throw;
			}
		}

		async Task<IOAuthToken> CreateToken(CyreTro.MediaEndpoint.Support.OAuthToken token)
		{
			try
			{
				var username = await loginHandler.GetUsernameForToken(token.AccessToken, cancellationTokenSource.Token);
				// The id depends only on the username, so a second login as the same user gives
				// the same id. The registry then swaps that entry's token instead of adding one.
				var tokenId = Hash.Create(username).ToString();
				var newToken = this.tokenFactory.Create(token, tokenId, username);
				// The callback runs before the completion task finishes, so observers see the new
				// token before the awaiting caller does.
				this.onTokenCreated(newToken);
                return newToken;
			}
			catch(Exception e)
			{
                log.With("OAuthLogin", "CreateToken").Write($"{serviceId} => AccessToken correctly fetched, but unable to obtain username. Perhaps incorrect scopes have been requested?", e);
				throw;
			}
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
				disposables.Dispose();
			}
		}
	}
}
