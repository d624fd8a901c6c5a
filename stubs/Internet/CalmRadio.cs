// Stand-in for the Calm Radio web services: the API host (api.calmradio.com: categories.json,
// channels.json and the get_token log-in) and the favourites page (calmradio.com/player/favorites.php),
// answered from data/calmradio.json. A log-in hands out a token; a user's favourites change in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class CalmRadio : WebService
    {
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("calmradio.json");
        private readonly Dictionary<string, JObject> iSessions = new Dictionary<string, JObject>();

        public override IEnumerable<string> Hosts => new[] { "api.calmradio.com", "calmradio.com" };

        public override WebReply Handle(WebRequest aRequest)
        {
            lock (iLock)
            {
                switch (aRequest.Path)
                {
                    case "/categories.json": return WebReply.Json(iData["categories"]);
                    case "/channels.json": return WebReply.Json(iData["channels"]);
                    case "/get_token": return Login(aRequest["user"], aRequest["pass"]);
                    case "/player/favorites.php": return Favourites(aRequest);
                }
                return null;
            }
        }

        private WebReply Login(string aUser, string aPassword)
        {
            var user = iData["users"].Cast<JObject>().FirstOrDefault(u => (string)u["user"] == aUser && (string)u["password"] == aPassword);
            if (user == null)
            {
                return WebReply.Json(new JObject { ["error"] = "Invalid username or password" }, 401);
            }
            var token = Guid.NewGuid().ToString("N");
            iSessions[token] = user;
            return WebReply.Json(new JObject { ["token"] = token, ["membership"] = user["membership"] });
        }

        private WebReply Favourites(WebRequest aRequest)
        {
            var token = aRequest["token"] ?? string.Empty;
            if (!iSessions.TryGetValue(token, out var user) || (string)user["user"] != aRequest["login"])
            {
                return WebReply.Json(new JObject { ["error"] = "Not logged in" }, 401);
            }
            var favourites = (JArray)user["favorites"];
            var id = aRequest["id"];
            switch (aRequest["action"])
            {
                case "list":
                    return WebReply.Json(favourites);
                case "add":
                    if (!iData["channels"].SelectMany(g => g["channels"]).Any(c => (string)c["id"] == id))
                    {
                        return WebReply.Json(new JObject { ["error"] = "No such channel" }, 400);
                    }
                    if (!favourites.Any(f => (string)f == id))
                    {
                        favourites.Add(id);
                    }
                    return WebReply.Json(new JObject { ["success"] = true });
                case "remove":
                    favourites.Where(f => (string)f == id).ToList().ForEach(f => f.Remove());
                    return WebReply.Json(new JObject { ["success"] = true });
            }
            return WebReply.Json(new JObject { ["error"] = "Unknown action" }, 400);
        }
    }
}
