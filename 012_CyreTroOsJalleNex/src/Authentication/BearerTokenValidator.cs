using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using ohLog;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// Accepts a bearer token (a JSON web token) only when its "scope" claim grants every scope the
    /// app asks for. The signature is not checked here: the app holds no key for it, the service does.
    /// </summary>
    public class BearerTokenValidator
    {
        private readonly string[] iScopes;
        private readonly ILog iLog;

        public BearerTokenValidator(string[] aScopes, ILog aLog)
        {
            iScopes = aScopes;
            iLog = aLog.With(nameof(BearerTokenValidator), nameof(BearerTokenValidator));
        }

        public bool Validate(string aBearerToken)
        {
            try
            {
                var payload = aBearerToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                var missing = iScopes.Except(((string)claims["scope"] ?? string.Empty).Split(' ')).ToArray();
                if (missing.Length > 0)
                {
                    iLog.Write("Token lacks scopes: " + string.Join(" ", missing));
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                iLog.Write("Not a bearer token: " + e.Message);
                return false;
            }
        }
    }
}
