/*
 * Implements an OAuth login handler with two flows. One is a browser authorization-code flow
 * guarded by a PKCE SHA-256 challenge; the other is a device (limited input) flow that is started
 * and then polled. It also refreshes tokens and looks up the username behind an access token.
 * Every network call goes through the injected IRestApi, and ParseResponse reads each body as one
 * JSON object for a per-call deserialiser. The only mutable state is the verifier stored by
 * GetLoginUrl and later sent by GetInitialToken, so the two must run in that order on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CyreTro.MediaEndpoint.Support;
using static CyreTro.MediaEndpoint.Support.OAuth;
using CyreTro.Os.App;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;

namespace CyreTro.Tidal
{
	public class SessionLoggedOutException : Exception
	{
		public SessionLoggedOutException()
		{

		}
	}

	public class UnauthenticatedSessionException : Exception
	{
		public UnauthenticatedSessionException()
		{
			
		}
	}

	/// <summary>
	/// Credentials of an authenticated user, built from a session JSON object.
	/// </summary>
	public class TidalCredentials : IStreamingServiceCredentials
	{
		public bool IsAuthenticated { get; set; }

		public string UserId { get; set; }
		public string CountryCode { get; set; }

		public ETidalCredentialType TokenType { get; set; }
		public string AccessToken { get; set; }

		/// <summary>
		/// Reads the whole stream as one JSON object; disposing the StreamReader also disposes
		/// jsonStream, so the caller cannot reuse it afterwards.
		/// </summary>
		public static TidalCredentials FromJsonStream(Stream jsonStream)
		{
			using (var streamReader = new StreamReader(jsonStream))
			using (var jsonReader = new Newtonsoft.Json.JsonTextReader(streamReader))
			{
				var jobject = JObject.Load(jsonReader);
				return FromJson(jobject);
			}
		}

		/// <summary>
		/// Any JSON object yields credentials marked authenticated; a missing userId or countryCode
		/// becomes null, and TokenType and AccessToken keep their defaults.
		/// </summary>
		public static TidalCredentials FromJson(JObject json)
		{
			var userId = json.Value<string>("userId");
			var country = json.Value<string>("countryCode");

			return new TidalCredentials
			{
                IsAuthenticated = true,
				UserId = userId,
				CountryCode = country,
            };
		}
	}

	/// <summary>
	/// Holds the device-flow start data parsed by ParseLimitedInputFlowResponse; ExpiresIn and
	/// SuggestedPollFrequency carry the server's expiresIn and interval values unchanged.
	/// </summary>
	public class TidalLimitedInputFlowResponse : ILimitedInputFlowResponse
	{
		public TidalLimitedInputFlowResponse(string deviceCode, string userAuthCode, string verificationUrl, string verificationUrlWithAutoComplete, uint expiresIn, uint suggestedPollFrequency)
		{
			DeviceCode = deviceCode;
			UserAuthCode = userAuthCode;
			VerificationUrl = "https://" + verificationUrlWithAutoComplete;
			VerificationUrlWithAutoComplete = verificationUrlWithAutoComplete;
			ExpiresIn = expiresIn;
			SuggestedPollFrequency = suggestedPollFrequency;
		}

		public string DeviceCode { get; }
		public string UserAuthCode { get; }
		public string VerificationUrl { get; }
		public string VerificationUrlWithAutoComplete { get; }
		public uint ExpiresIn { get; }
		public uint SuggestedPollFrequency { get; }
	}

	public class TidalOAuthHandler : IOAuthLoginHandler
	{
		/// <summary>
		/// Client settings sent with the OAuth requests; LoginRedirectUrl is both the redirect_uri
		/// given to the server and the prefix TryParseRedirectUrl matches against.
		/// </summary>
		public class Options
		{
			public Options(string clientId, string clientSecret, string scope, string loginRedirectUrl)
			{
				ClientId = clientId;
				ClientSecret = clientSecret;
				Scope = scope;
				LoginRedirectUrl = loginRedirectUrl;
			}

			public string Scope { get; }
			public string ClientId { get; }
			public string ClientSecret { get; }
			public string LoginRedirectUrl { get; }
		}

		/// <summary>
		/// Pairs the random verifier with its S256 challenge; after GetLoginUrl only Value is kept,
		/// as currentChallenge.
		/// </summary>
		private class CodeChallenge
		{
			public CodeChallenge(string value, string base64UrlEncodedSHA256)
			{
				Value = value;
				Base64UrlEncodedSHA256 = base64UrlEncodedSHA256;
			}

			public string Id => Hash.Create(Value).ToString();
			public string Value { get; }
			public string Base64UrlEncodedSHA256 { get; }
		}

		private static readonly char[] kTrimChars = { '?', '#' };
		private const string kLoginStagingBaseUri = "https://login.stage.tidal.com";
		private const string kLoginProductionBaseUri = "https://login.tidal.com";
		/// <summary>
		/// GetLoginUrl builds its authorize URL on this production host.
		/// </summary>
		public const string kLoginBaseUri = kLoginProductionBaseUri;

		private readonly IRestApi restApi;
		private readonly Options options;
		/// <summary>
		/// Verifier from the latest GetLoginUrl call. It is null until then and replaced on each
		/// call, so only a code obtained through the most recent login URL can be exchanged.
		/// </summary>
		private string currentChallenge;

		public TidalOAuthHandler(IRestApi restApi, Options options)
		{
			this.restApi = restApi;
			this.options = options;
			currentChallenge = null;
		}

		/// <summary>
		/// Builds a new list on every read.
		/// </summary>
		public IEnumerable<string> CookieDomains => new List<string> { "https://tidal.com", "https://login.tidal.com" };

		/// <summary>
		/// Exchanges a refresh token at oauth2/token. A faulted request rethrows its innermost
		/// exception, and a cancelled one leaves the returned task cancelled. The body goes through
		/// ParseTokenResponse, which throws OAuthResponseError on an error object.
		/// </summary>
		public Task<OAuthToken> FetchAccessToken(string refreshToken, CancellationToken cancellationToken)
		{
			var refreshRequest = OAuth.ConstructRefreshRequest("oauth2/token", refreshToken, options.ClientId, options.ClientSecret, options.Scope);
			return restApi.ExecuteRaw(refreshRequest, cancellationToken, true).ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					throw t.Exception.GetBaseException();
				}

				return ParseTokenResponse(t.Result);
			}, cancellationToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
		}

		/// <summary>
		/// Takes two round trips: the sessions call yields the userId, which fills the {userId}
		/// segment of the second request, whose body gives the username. Both requests are built up
		/// front with the same bearer header. The nested continuation returns
		/// Task&lt;Task&lt;string&gt;&gt;, and Unwrap makes the result complete only when the inner
		/// request finishes.
		/// </summary>
		public Task<string> GetUsernameForToken(string accessToken, CancellationToken cancellationToken)
		{
			var authHeader = "Bearer " + accessToken;
			// Full URLs from TidalSessionOptions.kDefaultBaseUri, unlike the relative oauth2 paths
			// used by the other calls.
			var sessionRequest = RestRequest.Get().WithUrl(TidalSessionOptions.kDefaultBaseUri + "sessions").AddHeader("Authorization", authHeader);
			var userIdRequest = RestRequest.Get().WithUrl(TidalSessionOptions.kDefaultBaseUri + "users/{userId}").AddHeader("Authorization", authHeader);

			return restApi.ExecuteRaw(sessionRequest, cancellationToken, true).ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					throw t.Exception.GetBaseException();
				}

				return ParseSessionResponse(t.Result);
			}, cancellationToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					throw t.Exception.GetBaseException();
				}

				// t.Result is the userId string returned by ParseSessionResponse.
				userIdRequest.AddUrlSegment("userId", t.Result);
				return restApi.ExecuteRaw(userIdRequest, cancellationToken, true).ContinueWith(t2 =>
				{
					if (t2.IsFaulted)
					{
						throw t2.Exception.GetBaseException();
					}

					return ParseUsernameResponse(t2.Result);
				}, cancellationToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);

			}, cancellationToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).Unwrap();
		}

		/// <summary>
		/// Each call generates a new verifier and overwrites currentChallenge, so GetInitialToken
		/// must follow the call whose URL the user actually opened.
		/// </summary>
		public string GetLoginUrl()
		{
			var codeChallenge = GenerateCodeChallenge();
			currentChallenge = codeChallenge.Value;

			var hostname = options.LoginRedirectUrl;

			// Only the S256 hash is sent here; the plain verifier goes out later as code_verifier.
			// lang is the current culture's two-letter code, e.g. "en" under en-GB.
			return kLoginBaseUri + "/authorize?" +
				   "response_type=code" +
				   "&redirect_uri=" + Uri.EscapeUriString(hostname) +
				   "&client_id=" + options.ClientId +
				   "&lang=" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName +
				   "&restrictSignup=true" +
				   "&code_challenge=" + codeChallenge.Base64UrlEncodedSHA256 +
				   "&code_challenge_method=S256";
		}

		/// <summary>
		/// Starts the device flow by posting client_id and scope; the parsed response carries the
		/// device code that PollForToken needs and the code the user enters.
		/// </summary>
		public Task<ILimitedInputFlowResponse> BeginLimitedInputFlow(CancellationToken cancellationToken)
		{
			var loginRequest = RestRequest.Post().WithUrl("oauth2/device_authorization")
				.AddToRequestBody("client_id", options.ClientId)
				.AddToRequestBody("scope", options.Scope);

			return restApi.ExecuteRaw(loginRequest, cancellationToken, true).ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					throw t.Exception.GetBaseException();
				}

				return ParseLimitedInputFlowResponse(t.Result);
			});
		}

		/// <summary>
		/// Returns false with an empty loginCode when the URI does not start with LoginRedirectUrl
		/// or its query has no code parameter. For example, the query "?code=abc&amp;state=x" is
		/// trimmed to "code=abc&amp;state=x" and yields "abc".
		/// </summary>
		public bool TryParseRedirectUrl(Uri uri, out string loginCode)
		{
			if (!uri.AbsoluteUri.StartsWith(options.LoginRedirectUrl))
			{
				loginCode = String.Empty;
				return false;
			}

			// TrimStart removes every leading '?' and '#' character, not just one.
			var queryParams = Lri.ParseQuery(uri.Query.TrimStart(kTrimChars));

			if (!queryParams.ContainsKey("code"))
			{
				loginCode = String.Empty;
				return false;
			}

			loginCode = queryParams["code"];
			return true;
		}

		/// <summary>
		/// Sends currentChallenge as code_verifier so the server can match it against the challenge
		/// from GetLoginUrl; if GetLoginUrl was never called on this instance, the verifier is
		/// null.
		/// </summary>
		public Task<OAuthToken> GetInitialToken(string loginCode, CancellationToken cancellationToken)
		{
			var fetchRequest = RestRequest.Post().WithUrl("oauth2/token")
				.AddToRequestBody("code", loginCode)
				.AddToRequestBody("client_id", options.ClientId)
				.AddToRequestBody("scope", options.Scope)
				.AddToRequestBody("grant_type", "authorization_code")
				.AddToRequestBody("redirect_uri", options.LoginRedirectUrl)
				.AddToRequestBody("code_challenge_method", "S256")
				.AddToRequestBody("code_verifier", currentChallenge);

			return restApi.ExecuteRaw(fetchRequest, cancellationToken, false).ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					throw t.Exception.GetBaseException();
				}

				return ParseTokenResponse(t.Result);
			}, cancellationToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
		}

		/// <summary>
		/// One poll of oauth2/token for the device code; the caller repeats it according to the
		/// returned instruction.
		/// </summary>
		public Task<(EPollingInstruction instruction, OAuthToken token)> PollForToken(string deviceCode, CancellationToken cancellationToken)
		{
			var tokenRequest = OAuth.ConstructLimitedInputFlowPollRequest("oauth2/token", options.ClientId, options.ClientSecret, options.Scope, deviceCode);
			return restApi.ExecuteRaw(tokenRequest, cancellationToken, false).ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					throw t.Exception.GetBaseException();
				}

				return ParsePollingResponse(t.Result);
			}, cancellationToken);
		}

		/// <summary>
		/// Turns a token body into an OAuthToken; an error object becomes an OAuthResponseError
		/// carrying error, error_description and the raw JSON.
		/// </summary>
		private OAuthToken ParseTokenResponse(IRawRestResponse response)
		{
			Func<JObject, OAuthToken> tokenDeserialiser = json =>
			{
				if (OAuth.IsErrorResponse(json))
				{
					var error = json.Value<string>("error");
					var errorDesc = json.Value<string>("error_description");

					throw new OAuthResponseError(error, errorDesc, json.ToString());
				}

				var accessToken = json.Value<string>("access_token");
				var refreshToken = json.Value<string>("refresh_token");
				var expiresIn = json.Value<uint>("expires_in");

				return new OAuthToken(accessToken, expiresIn, refreshToken);
			};

			return ParseResponse(response, tokenDeserialiser);
		}

		private ILimitedInputFlowResponse ParseLimitedInputFlowResponse(IRawRestResponse response)
		{
			Func<JObject, ILimitedInputFlowResponse> tokenDeserialiser = json =>
			{
				if (OAuth.IsErrorResponse(json))
				{
					var error = json.Value<string>("error");
					var errorDesc = json.Value<string>("error_description");

					throw new OAuthResponseError(error, errorDesc, json.ToString());
				}

				var deviceCode = json.Value<string>("deviceCode");
				var userCode = json.Value<string>("userCode");
				var verificationUrl = json.Value<string>("verificationUri");
				var verificationUrlWithAutoComplete = json.Value<string>("verificationUriComplete");
				var expiryInSecs = json.Value<uint>("expiresIn");
				var pollFrequencyInSecs = json.Value<uint>("interval");

				return new TidalLimitedInputFlowResponse(deviceCode, userCode, verificationUrl, verificationUrlWithAutoComplete, expiryInSecs, pollFrequencyInSecs);
			};

			return ParseResponse(response, tokenDeserialiser);
		}

		/// <summary>
		/// Unlike the other parsers, this one does not throw on error objects.
		/// authorization_pending means poll again, slow_down means poll less often, and any other
		/// error ends polling as Failed, all without a token.
		/// </summary>
		private (EPollingInstruction instruction, OAuthToken token) ParsePollingResponse(IRawRestResponse response)
		{
			Func<JObject, (EPollingInstruction instruction, OAuthToken token)> tokenDeserialiser = json =>
			{
				if (OAuth.IsErrorResponse(json))
				{
					var error = json.Value<string>("error");
					var errorDesc = json.Value<string>("error_description");

					if (error == "authorization_pending")
					{
						return (EPollingInstruction.PollAgain, null);
					}

					if (error == "slow_down")
					{
						return (EPollingInstruction.SlowDown, null);
					}

					return (EPollingInstruction.Failed, null);
				}

				var accessToken = json.Value<string>("access_token");
				var refreshToken = json.Value<string>("refresh_token");
				var expiresIn = json.Value<uint>("expires_in");

				// A successful response completes polling and carries the token.
				return (EPollingInstruction.Complete, new OAuthToken(accessToken, expiresIn, refreshToken));
			};

			return ParseResponse(response, tokenDeserialiser);
		}

		/// <summary>
		/// Pulls userId from the sessions body for the second request of GetUsernameForToken.
		/// </summary>
		private string ParseSessionResponse(IRawRestResponse response)
		{
			Func<JObject, string> sessionIdDeserialiser = json =>
			{
				if (OAuth.IsErrorResponse(json))
				{
					var error = json.Value<string>("error");
					var errorDesc = json.Value<string>("error_description");

					throw new OAuthResponseError(error, errorDesc, json.ToString());
				}

				return json.Value<string>("userId");
			};

			return ParseResponse(response, sessionIdDeserialiser);
		}

		/// <summary>
		/// Reads username from the user body; an error object throws OAuthResponseError instead.
		/// </summary>
		private string ParseUsernameResponse(IRawRestResponse response)
		{
			Func<JObject, string> usernameDeserialiser = json =>
			{
				if (OAuth.IsErrorResponse(json))
				{
					var error = json.Value<string>("error");
					var errorDesc = json.Value<string>("error_description");

					throw new OAuthResponseError(error, errorDesc, json.ToString());
				}

				return json.Value<string>("username");
			};

			return ParseResponse(response, usernameDeserialiser);
		}

		/// <summary>
		/// Reads the whole body into a string before parsing, and disposes response.Body.
		/// JObject.Load throws, before the deserialiser runs, if the body is not a JSON object,
		/// e.g. an array or an empty body.
		/// </summary>
		private T ParseResponse<T>(IRawRestResponse response, Func<JObject, T> jsonDeserialiser)
		{
			using (var responseStream = response.Body)
			using (var streamReader = new StreamReader(responseStream))
			using (var stringReader = new StringReader(streamReader.ReadToEnd()))
			using (var jsonReader = new Newtonsoft.Json.JsonTextReader(stringReader))
			{
				JObject json = JObject.Load(jsonReader);

				return jsonDeserialiser.Invoke(json);
			}
		}

        /// <summary>
        /// Builds the PKCE pair: a 32-character random verifier drawn with SecureRandom, then
        /// SHA-256 over its ASCII bytes.
        /// </summary>
        private CodeChallenge GenerateCodeChallenge()
        {
			var random = new SecureRandom();
			var value = EncryptionHelpers.GenerateRandomString(32, random);
			byte[] verifier = Encoding.ASCII.GetBytes(value);

			var digest = new Sha256Digest();
			digest.BlockUpdate(verifier, 0, verifier.Length);
			byte[] buffer = new byte[digest.GetDigestSize()];
			digest.DoFinal(buffer, 0);

			// SHA-256 gives 32 bytes, which Base64 encodes as 44 characters ending in one '=';
			// splitting at '=' leaves 43 characters.
			var encode = Convert.ToBase64String(buffer);

			// Take the part before the equals sign and make the Base64 string URL-safe as
			// per the recommendation here: https://news.ycombinator.com/item?id=14676403
			var base64UrlEncodedSHA256 = encode.Split('=')[0]
			   .Replace('+', '-')
			   .Replace('/', '_');

			return new CodeChallenge(value, base64UrlEncodedSHA256);
		}
	}
}
