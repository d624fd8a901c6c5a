// Stand-in for the catalogue service (meta.ralvivel.io, and the production partner host): each service of
// data/catalogue.json (Deezer at /deezer, internet radio at /ralvivel/radios) answers with catalogue
// objects ("id": [service, type, item]). The root lists the browse tree with its search and logout
// entries, or, for a service with users and a signed-out device, the login form; objects are at
// /<service>/<type>/<item>, their contents paged by ?page=<start>-<count> or ?page=<n>; searches at
// /<service>/search/<kind>?q=; favourite and playlist actions at the URLs of the objects' actions.
// The service keeps each device's sign-in under the X-Ralvivel-Device header; every request needs the
// app's X-Ralvivel-Client. Favourites and playlists change in memory, per account (per device where a
// service has no users).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class Catalogue : WebService
    {
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("catalogue.json");
        private readonly Dictionary<string, string> iSignedIn = new Dictionary<string, string>();
        private readonly Dictionary<string, Account> iAccounts = new Dictionary<string, Account>();
        private int iNextPlaylist = 1;

        private sealed class Account
        {
            public bool Free;
            public List<string> Favourites = new List<string>();
            public List<JObject> Playlists = new List<JObject>();
        }

        public override IEnumerable<string> Hosts => new[] { (string)iData["host"], "your_ralvivel_partner_id.ralvivel.io" };

        private string Base => "https://" + (string)iData["host"] + "/";

        public override WebReply Handle(WebRequest aRequest)
        {
            var service = iData["services"].Cast<JObject>().FirstOrDefault(s => aRequest.Path == "/" + s["path"] || aRequest.Path.StartsWith("/" + s["path"] + "/"));
            if (service == null)
            {
                return null;
            }
            if (!aRequest.Headers.TryGetValue("X-Ralvivel-Client", out var client) || string.IsNullOrEmpty(client))
            {
                return WebReply.Status(401, "no client id");
            }
            aRequest.Headers.TryGetValue("X-Ralvivel-Device", out var device);
            var session = service["path"] + "|" + device;
            var path = aRequest.Path.Substring(((string)service["path"]).Length + 1).Split('/', StringSplitOptions.RemoveEmptyEntries);
            lock (iLock)
            {
                Account account;
                string user = null;
                if (service["users"] != null)
                {
                    if (path.Length == 1 && path[0] == "login" && aRequest.Method == "POST")
                    {
                        return Login(service, session, aRequest["username"], aRequest["password"]);
                    }
                    if (!iSignedIn.TryGetValue(session, out user))
                    {
                        return WebReply.Json(LoginForm(service));
                    }
                    if (path.Length == 1 && path[0] == "logout")
                    {
                        iSignedIn.Remove(session);
                        return WebReply.Json(LoginForm(service));
                    }
                    account = AccountOf(service, user);
                }
                else
                {
                    account = AccountOf(service, "device:" + device);
                }
                return WebReply.Json(Serve(service, account, user, path, aRequest) ?? Error(service, "notfound", "No such item"));
            }
        }

        private JObject Serve(JObject aService, Account aAccount, string aUser, string[] aPath, WebRequest aRequest)
        {
            if (aPath.Length == 0)
            {
                return Root(aService, aAccount, aUser);
            }
            switch (aPath[0])
            {
                case "search" when aPath.Length == 2:
                    return Search(aService, aAccount, aPath[1], aRequest["q"] ?? string.Empty, aRequest["page"]);
                case "favourites" when aPath.Length == 4:
                    var key = aPath[2] + ":" + aPath[3];
                    if (Find(aService, aAccount, key) == null)
                    {
                        return null;
                    }
                    aAccount.Favourites.Remove(key);
                    if (aPath[1] == "insert")
                    {
                        aAccount.Favourites.Add(key);
                    }
                    return Message(aService, aPath[1] == "insert" ? "Added to favourites" : "Removed from favourites");
                case "playlists" when aPath.Length >= 2:
                    return Playlists(aService, aAccount, aPath, aRequest);
                default:
                    return aPath.Length == 2 ? Full(aService, aAccount, aPath[0] + ":" + aPath[1], aRequest["page"]) : null;
            }
        }

        private WebReply Login(JObject aService, string aSession, string aUsername, string aPassword)
        {
            var user = aService["users"].FirstOrDefault(u => (string)u["username"] == aUsername && (string)u["password"] == aPassword);
            if (user == null)
            {
                return WebReply.Json(Error(aService, "authentication", "Wrong e-mail address or password"));
            }
            iSignedIn[aSession] = aUsername;
            return WebReply.Json(Root(aService, AccountOf(aService, aUsername), aUsername));
        }

        private Account AccountOf(JObject aService, string aName)
        {
            var id = aService["path"] + "|" + aName;
            if (!iAccounts.TryGetValue(id, out var account))
            {
                account = new Account();
                var user = aService["users"]?.FirstOrDefault(u => (string)u["username"] == aName);
                if (user != null)
                {
                    account.Free = (bool)user["free"];
                    account.Favourites.AddRange(user["favourites"].Values<string>());
                    foreach (var playlist in user["playlists"])
                    {
                        account.Playlists.Add(new JObject { ["id"] = "u" + iNextPlaylist++, ["title"] = playlist["title"], ["entries"] = playlist["entries"].DeepClone() });
                    }
                }
                iAccounts[id] = account;
            }
            return account;
        }

        private JObject Root(JObject aService, Account aAccount, string aUser)
        {
            var entries = aService["root"].Values<string>().Select(k => Summary(aService, aAccount, k)).ToList();
            entries.Add(Directory(aService, "search", "Search", "search"));
            if (aUser != null)
            {
                // The logout entry is titled with the account it signs out.
                entries.Add(Directory(aService, "logout", aUser, "logout"));
            }
            return new JObject
            {
                ["id"] = Id(aService, "listing", "index"),
                ["title"] = aService["title"],
                ["url"] = Base + aService["path"],
                ["content"] = new JObject { ["entries"] = new JArray(entries), ["collection"] = Collection(entries.Count, entries.Count, 0) },
            };
        }

        private JObject Search(JObject aService, Account aAccount, string aKind, string aQuery, string aPage)
        {
            var type = aKind.TrimEnd('s');
            var keys = ((JObject)aService["objects"]).Properties().Select(p => p.Name)
                .Where(k => k.StartsWith(type + ":") && Titles(aService, k).Any(t => t.IndexOf(aQuery, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            var url = Base + aService["path"] + "/search/" + aKind + "?q=" + Uri.EscapeDataString(aQuery);
            return new JObject
            {
                ["id"] = Id(aService, "listing", "search"),
                ["title"] = "Search",
                ["url"] = url,
                ["content"] = Content(aService, aAccount, keys, url, aPage, null),
            };
        }

        /// <summary>
        /// An item is found by its own title or its artist's.
        /// </summary>
        private IEnumerable<string> Titles(JObject aService, string aKey)
        {
            var item = Find(aService, null, aKey);
            var album = (string)item["album"];
            var artist = (string)(album != null ? Find(aService, null, album)["artist"] : item["artist"]);
            return new[] { (string)item["title"], artist == null ? null : (string)Find(aService, null, artist)["title"] }.Where(t => t != null);
        }

        private JObject Playlists(JObject aService, Account aAccount, string[] aPath, WebRequest aRequest)
        {
            var prefix = Base + aService["path"] + "/playlists/";
            if (aPath[1] == "delete" && aPath.Length == 3)
            {
                return aAccount.Playlists.RemoveAll(p => (string)p["id"] == aPath[2]) > 0 ? Message(aService, "Playlist deleted") : null;
            }
            if (aPath[1] == "remove" && aPath.Length == 5)
            {
                var playlist = aAccount.Playlists.FirstOrDefault(p => (string)p["id"] == aPath[2]);
                playlist?["entries"].Where(e => (string)e == aPath[3] + ":" + aPath[4]).ToList().ForEach(e => e.Remove());
                return playlist == null ? null : Full(aService, aAccount, "playlist:" + aPath[2], null);
            }
            if (aPath.Length != 4 || Find(aService, aAccount, aPath[2] + ":" + aPath[3]) == null)
            {
                return null;
            }
            var key = aPath[2] + ":" + aPath[3];
            var addUrl = prefix + "add/" + aPath[2] + "/" + aPath[3];
            if (aPath[1] == "new")
            {
                var name = aRequest["name"];
                if (string.IsNullOrEmpty(name))
                {
                    return Error(aService, "invalid", "A playlist needs a name");
                }
                var created = new JObject { ["id"] = "u" + iNextPlaylist++, ["title"] = name, ["entries"] = new JArray(key) };
                aAccount.Playlists.Add(created);
                return Full(aService, aAccount, "playlist:" + created["id"], null);
            }
            if (aPath[1] != "add")
            {
                return null;
            }
            var chosen = aRequest["p"];
            if (chosen == null)
            {
                var options = new JObject();
                aAccount.Playlists.ForEach(p => options[(string)p["id"]] = p["title"]);
                options["new"] = "New playlist";
                return Form(aService, "playlist", "Add to playlist", addUrl, Field(aService, "p", "select", "Playlist", options), "Add", addUrl);
            }
            if (chosen == "new")
            {
                var newUrl = prefix + "new/" + aPath[2] + "/" + aPath[3];
                return Form(aService, "newplaylist", "New playlist", newUrl, Field(aService, "name", "text", "Name", new JObject()), "Create", newUrl);
            }
            var target = aAccount.Playlists.FirstOrDefault(p => (string)p["id"] == chosen);
            if (target == null)
            {
                return null;
            }
            ((JArray)target["entries"]).Add(key);
            return Full(aService, aAccount, "playlist:" + chosen, null);
        }

        /// <summary>
        /// The item from the data, or one of the account's playlists.
        /// </summary>
        private JObject Find(JObject aService, Account aAccount, string aKey)
        {
            var playlist = aAccount?.Playlists.FirstOrDefault(p => "playlist:" + p["id"] == aKey);
            return playlist ?? (JObject)aService["objects"][aKey];
        }

        private IList<string> EntriesOf(JObject aService, Account aAccount, string aKey)
        {
            switch (aKey)
            {
                case "directory:favourites": return aAccount.Favourites;
                case "directory:playlists": return aAccount.Playlists.Select(p => "playlist:" + p["id"]).ToList();
            }
            return Find(aService, aAccount, aKey)["entries"]?.Values<string>().ToList();
        }

        /// <summary>
        /// The item with its contents; a directory's contents come as a listing.
        /// </summary>
        private JObject Full(JObject aService, Account aAccount, string aKey, string aPage)
        {
            if (Find(aService, aAccount, aKey) == null)
            {
                return null;
            }
            var json = Summary(aService, aAccount, aKey);
            var entries = EntriesOf(aService, aAccount, aKey);
            if (aKey.StartsWith("directory:"))
            {
                json["id"] = Id(aService, "listing", aKey.Substring(aKey.IndexOf(':') + 1));
            }
            if (entries != null)
            {
                var playlist = aAccount.Playlists.Any(p => "playlist:" + p["id"] == aKey) ? aKey.Substring(9) : null;
                json["content"] = Content(aService, aAccount, entries, (string)json["url"], aPage, playlist);
            }
            return json;
        }

        private JObject Content(JObject aService, Account aAccount, IList<string> aKeys, string aUrl, string aPage, string aPlaylist)
        {
            var pageSize = (int)aService["pagesize"];
            int offset = 0, count = pageSize;
            var range = (aPage ?? string.Empty).Split('-');
            if (range.Length == 2 && int.TryParse(range[0], out var start) && int.TryParse(range[1], out var length))
            {
                offset = start;
                count = length;
            }
            else if (int.TryParse(aPage, out var page) && page > 0)
            {
                offset = (page - 1) * pageSize;
            }
            var content = new JObject
            {
                ["entries"] = new JArray(aKeys.Skip(offset).Take(count).Select(k => Summary(aService, aAccount, k, aPlaylist))),
                ["collection"] = Collection(aKeys.Count, count, offset),
            };
            if (aKeys.Count > pageSize)
            {
                var pages = Enumerable.Range(1, (aKeys.Count + pageSize - 1) / pageSize);
                content["pagination"] = new JObject
                {
                    ["details"] = new JObject { ["url"] = aUrl + (aUrl.Contains("?") ? "&" : "?") + "page=:value:", ["pages"] = new JArray(pages) },
                };
            }
            return content;
        }

        /// <summary>
        /// The item as it appears in a list: no contents, its actions as this account has them.
        /// </summary>
        private JObject Summary(JObject aService, Account aAccount, string aKey, string aPlaylist = null)
        {
            var item = Find(aService, aAccount, aKey);
            var type = aKey.Substring(0, aKey.IndexOf(':'));
            var id = aKey.Substring(type.Length + 1);
            var json = new JObject { ["id"] = Id(aService, type, id), ["title"] = item["title"], ["url"] = Base + aService["path"] + "/" + type + "/" + id };
            if (type == "directory")
            {
                return json;
            }
            json["images"] = new JArray(new JObject { ["url"] = Base + "images/" + type + "/" + id + ".jpg", ["width"] = 500, ["height"] = 500 });
            var actions = new JArray();
            var favourited = aAccount.Favourites.Contains(aKey);
            actions.Add(Action(aService, favourited ? "unfavourite" : "favourite", "favourites/" + (favourited ? "remove/" : "insert/") + type + "/" + id));
            switch (type)
            {
                case "album":
                    json["artist"] = Reference(aService, (string)item["artist"]);
                    json["release"] = item["release"];
                    json["size"] = item["entries"].Count();
                    break;
                case "track":
                    var album = Find(aService, aAccount, (string)item["album"]);
                    json["album"] = Reference(aService, (string)item["album"]);
                    json["artist"] = Reference(aService, (string)album["artist"]);
                    json["duration"] = item["duration"];
                    json["streams"] = new JArray(new JObject { ["url"] = Base + "streams/" + aService["path"] + "/" + id });
                    if (aService["users"] != null)
                    {
                        actions.Add(Action(aService, "addtoplaylist", "playlists/add/track/" + id));
                    }
                    if (aPlaylist != null)
                    {
                        actions.Add(Action(aService, "removefromplaylist", "playlists/remove/" + aPlaylist + "/track/" + id));
                    }
                    break;
                case "playlist":
                    json["size"] = item["entries"].Count();
                    if (aAccount.Playlists.Contains(item))
                    {
                        actions.Add(Action(aService, "deleteplaylist", "playlists/delete/" + id));
                    }
                    break;
                case "program":
                    // A free account gets a fixed number of skips.
                    json["fixedskips"] = aAccount.Free;
                    break;
                case "radio":
                    json["slogan"] = item["slogan"];
                    json["place"] = new JObject { ["id"] = Id(aService, "place", (string)item["place"]), ["title"] = item["place"] };
                    json["language"] = new JObject { ["id"] = Id(aService, "language", (string)item["language"]), ["title"] = item["language"] };
                    json["streams"] = new JArray(new JObject { ["url"] = Base + "streams/" + aService["path"] + "/" + id });
                    break;
            }
            json["actions"] = actions;
            return json;
        }

        private JObject Reference(JObject aService, string aKey)
        {
            var type = aKey.Substring(0, aKey.IndexOf(':'));
            var id = aKey.Substring(type.Length + 1);
            return new JObject { ["id"] = Id(aService, type, id), ["title"] = Find(aService, null, aKey)["title"], ["url"] = Base + aService["path"] + "/" + type + "/" + id };
        }

        private JObject LoginForm(JObject aService)
        {
            var url = Base + aService["path"] + "/login";
            return Form(aService, "login", "Sign in to " + aService["title"], url,
                new JArray(Field(aService, "username", "text", "E-mail address", new JObject()), Field(aService, "password", "password", "Password", new JObject())),
                "Sign in", url);
        }

        private JObject Form(JObject aService, string aId, string aTitle, string aUrl, JToken aFields, string aButton, string aButtonUrl)
        {
            return new JObject
            {
                ["id"] = Id(aService, "form", aId),
                ["title"] = aTitle,
                ["url"] = aUrl,
                ["fields"] = aFields is JArray ? aFields : new JArray(aFields),
                ["buttons"] = new JArray(new JObject { ["title"] = aButton, ["type"] = "submit", ["url"] = aButtonUrl }),
            };
        }

        private JObject Field(JObject aService, string aId, string aType, string aTitle, JObject aOptions)
        {
            return new JObject { ["id"] = Id(aService, "field", aId), ["type"] = aType, ["title"] = aTitle, ["required"] = true, ["options"] = aOptions };
        }

        private JObject Directory(JObject aService, string aId, string aTitle, string aPath)
        {
            return new JObject { ["id"] = Id(aService, "directory", aId), ["title"] = aTitle, ["url"] = Base + aService["path"] + "/" + aPath };
        }

        private JObject Action(JObject aService, string aId, string aPath)
        {
            return new JObject { ["id"] = Id(aService, "action", aId), ["url"] = Base + aService["path"] + "/" + aPath };
        }

        private JObject Message(JObject aService, string aText)
        {
            return new JObject { ["id"] = Id(aService, "message", "done"), ["message"] = aText };
        }

        private JObject Error(JObject aService, string aId, string aText)
        {
            return new JObject { ["id"] = Id(aService, "error", aId), ["message"] = aText };
        }

        private static JObject Collection(int aSize, int aLimit, int aOffset)
        {
            return new JObject { ["size"] = aSize, ["limit"] = aLimit, ["offset"] = aOffset };
        }

        private static JArray Id(JObject aService, string aType, string aItem)
        {
            return new JArray(aService["id"], aType, aItem);
        }
    }
}
