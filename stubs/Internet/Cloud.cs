// Stand-in for the vendor cloud's account sign-in and devices API, as the app uses them. On
// www.vendor.example: /auth/connect/authorize, the sign-in page (a form for e-mail and password; once
// signed in it redirects to the client's registered redirect_uri with the access token, its type,
// lifetime and scope and the csrf state in the fragment) and /auth/connect/userinfo (the token's user:
// sub, email). On api.vendor.example: GET /devices lists the token's user's associated players and
// DELETE /devices/<category>/<serial number> disassociates one. Clients, users and their players come
// from data/cloud.json; tokens and disassociations live in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class Cloud : WebService
    {
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("cloud.json");
        private readonly Dictionary<string, JObject> iTokens = new Dictionary<string, JObject>();

        public override IEnumerable<string> Hosts => new[] { "www.vendor.example", "api.vendor.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            lock (iLock)
            {
                switch (aRequest.Path)
                {
                    case "/auth/connect/authorize": return Authorize(aRequest);
                    case "/auth/connect/userinfo": return UserInfo(aRequest);
                    case "/devices": return aRequest.Method == "GET" ? Devices(aRequest) : null;
                }
                return aRequest.Path.StartsWith("/devices/") && aRequest.Method == "DELETE" ? Delete(aRequest) : null;
            }
        }

        private WebReply Authorize(WebRequest aRequest)
        {
            var redirect = aRequest["redirect_uri"];
            var client = iData["clients"].FirstOrDefault(c => (string)c["clientId"] == aRequest["client_id"]);
            if (client == null || !client["redirectUris"].Any(u => (string)u == redirect))
            {
                return WebReply.Status(400, "unknown client_id or redirect_uri");
            }
            if (aRequest["response_type"] != "token")
            {
                return WebReply.Status(400, "unsupported_response_type");
            }
            var user = iData["users"].Cast<JObject>().FirstOrDefault(u => (string)u["email"] == aRequest["username"] && (string)u["password"] == aRequest["password"]);
            if (user == null)
            {
                return WebReply.SignInForm();
            }
            var scope = aRequest["scope"] ?? string.Empty;
            var token = Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." +
                        Encode(new JObject { ["sub"] = user["id"], ["scope"] = scope, ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }) + ".";
            iTokens[token] = user;
            return WebReply.Redirect(redirect + "#access_token=" + Uri.EscapeDataString(token) + "&token_type=Bearer&expires_in=3600&scope=" +
                                     Uri.EscapeDataString(scope) + "&state=" + Uri.EscapeDataString(aRequest["state"] ?? string.Empty));
        }

        private WebReply UserInfo(WebRequest aRequest)
        {
            var user = User(aRequest);
            return user == null ? WebReply.Status(401) : WebReply.Json(new JObject { ["sub"] = user["id"], ["email"] = user["email"] });
        }

        private WebReply Devices(WebRequest aRequest)
        {
            var user = User(aRequest);
            return user == null ? WebReply.Status(401) : WebReply.Json(user["devices"]);
        }

        private WebReply Delete(WebRequest aRequest)
        {
            var user = User(aRequest);
            if (user == null)
            {
                return WebReply.Status(401);
            }
            var path = aRequest.Path.Split('/');
            var device = path.Length == 4 ? user["devices"].FirstOrDefault(d => (string)d["category"] == path[2] && (string)d["serialNumber"] == Uri.UnescapeDataString(path[3])) : null;
            if (device == null)
            {
                return WebReply.Status(404, "no such device");
            }
            device.Remove();
            return WebReply.Status(204);
        }

        private JObject User(WebRequest aRequest)
        {
            return iTokens.TryGetValue(aRequest.BearerToken ?? string.Empty, out var user) ? user : null;
        }

        private static string Encode(JObject aValue)
        {
            return Base64Url(Encoding.UTF8.GetBytes(aValue.ToString(Newtonsoft.Json.Formatting.None)));
        }
    }
}
