/*
 * Holds the OAuth vocabulary the support code shares: the token and error types, the instruction a
 * device-code poll yields, the form and response field names, and builders for refresh and
 * device-code poll requests. The builders produce POST requests whose fields are RequestBody
 * parameters, which RestApi sends as a form-encoded body. Two JObject extensions classify a parsed
 * reply by which key it carries.
 */
using Newtonsoft.Json.Linq;

namespace CyreTro.MediaEndpoint.Support
{
    public class OAuthToken
    {
        public OAuthToken(string accessToken, uint expiry, string refreshToken)
        {
            AccessToken = accessToken;
            Expiry = expiry;
            RefreshToken = refreshToken;
        }

        public uint Expiry { get; }
        public string AccessToken { get; }
        public string RefreshToken { get; }
    }

    public class OAuthResponseError : System.Exception
    {
        public OAuthResponseError(string error, string errorDescription, string fullResponse)
        {
            Error = error;
            ErrorDescription = errorDescription;
            FullResponse = fullResponse;
        }

        public string Error { get; }
        public string ErrorDescription { get; }
        public string FullResponse { get; }

        public override string Message
        {
            // The message combines the error code and description. The raw body stays in
            // FullResponse, so callers read it from the exception rather than from the message.
            get { return "OAuthError: " + Error + ".\n" + ErrorDescription + ".\n\nInspect exception for full response."; }
        }
    }

    public static class OAuth
    {
        /// <summary>
        /// LifPoller returns the token on Complete, widens its interval on SlowDown and throws on
        /// Failed. On PollAgain it keeps polling at the same interval.
        /// </summary>
        public enum EPollingInstruction : byte
        {
            Complete = 0,
            PollAgain = 1,
            SlowDown = 2,
            Failed = 3
        }

        public static class Parameters
        {
            public const string kParameterGrantType = "grant_type";
            public const string kParameterRefreshToken = "refresh_token";
            public const string kParameterDeviceCode = "device_code";
            public const string kParameterClientId = "client_id";
            public const string kParameterClientSecret = "client_secret";
            public const string kParameterScope = "scope";
            public const string kParameterInitialCode = "code";
            public const string kParameterRedirectUri = "redirect_uri";

            public const string kGrantTypeRefresh = "refresh_token";
            public const string kGrantTypeAuthorizationCode = "authorization_code";
            /// <summary>
            /// The device-code grant is named by this URN string rather than by a short name like
            /// the other two grant types.
            /// </summary>
            public const string kGrantTypeDeviceCode = "urn:ietf:params:oauth:grant-type:device_code";
        }

        public static class ResponseFields 
        {
            public const string kTokenResponseFieldType = "token_type";
            public const string kTokenResponseFieldExpiry = "expires_in";
            public const string kTokenResponseFieldAccessToken = "access_token";
            public const string kTokenResponseFieldRefreshToken = "refresh_token";
            public const string kErrorResponseFieldError = "error";
            public const string kErrorResponseFieldErrorDescription = "error_description";
            /// <summary>
            /// These two error codes do not mean a device-code poll has failed: one asks the client
            /// to keep polling, the other to poll more slowly.
            /// </summary>
            public const string kErrorResponseKeepPolling = "authorization_pending";
            public const string kErrorResponseSlowPollingDown = "slow_down";
        }

        public const uint kMaxTokenBytes = 2048;

        public static IRestRequest ConstructRefreshRequest(string refreshEndpoint, string refreshToken, string clientId, string clientSecret, string scope)
        {
            var request = RestRequest.Post()
                .WithUrl(refreshEndpoint)
                .AddToRequestBody(Parameters.kParameterGrantType, Parameters.kGrantTypeRefresh)
                .AddToRequestBody(Parameters.kParameterRefreshToken, refreshToken)
                .AddToRequestBody(Parameters.kParameterClientId, clientId)
                .AddToRequestBody(Parameters.kParameterScope, scope);

            // The secret is sent only when one is given, so a client without a secret sends
            // client_id alone. An empty string counts as absent.
            if (!string.IsNullOrEmpty(clientSecret)) {
                request.AddToRequestBody(Parameters.kParameterClientSecret, clientSecret);
            }

            return request;
        }

        public static IRestRequest ConstructLimitedInputFlowPollRequest(string pollEndpoint, string clientId, string clientSecret, string scope, string deviceCode)
        {
            var request = RestRequest.Post()
                .WithUrl(pollEndpoint)
                .AddToRequestBody(Parameters.kParameterGrantType, Parameters.kGrantTypeDeviceCode)
                .AddToRequestBody(Parameters.kParameterClientId, clientId)
                .AddToRequestBody(Parameters.kParameterScope, scope)
                .AddToRequestBody(Parameters.kParameterDeviceCode, deviceCode);

            // Same rule as the refresh request: a null or empty secret leaves the field out.
            if (!string.IsNullOrEmpty(clientSecret)) {
                request.AddToRequestBody(Parameters.kParameterClientSecret, clientSecret);
            }

            return request;
        }

        public static bool IsErrorResponse(this JObject json)
        {
            // Only the presence of the key is checked, not its value. A reply carrying both error
            // and access_token satisfies both this and IsRefreshResponse.
            return json.ContainsKey(ResponseFields.kErrorResponseFieldError);
        }

        public static bool IsRefreshResponse(this JObject json)
        {
            return json.ContainsKey(ResponseFields.kTokenResponseFieldAccessToken);
        }
    }
}
