using Newtonsoft.Json.Linq;

namespace Ralvivel.Objects {

    /// <summary>
    /// The service's answer to a sign-in; Token holds the "token" member.
    /// </summary>
    internal class AccessToken : RalvivelObject {

        private static class Fields { public const string Token = "token"; }

        internal AccessToken(Id id, string token) : base(id) {
            this.Token = token;
        }

        public string Token { get; }

        public static IRalvivelObject FromJson(Id id, JToken json) {
            if (json is null) return null;

            return new AccessToken(id, json.Value<string>(Fields.Token));
        }
    }
}
