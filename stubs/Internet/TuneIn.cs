// Stand-in for TuneIn's OPML API (opml.radiotime.com, JSON replies with a head and a body of
// outlines): Browse.ashx (the home list, a category, a genre, a show's episodes, trending, a
// station's schedule, a show's topics, and with a user name the user's presets), Describe.ashx,
// Search.ashx (stations, shows, or stations playing an artist), Account.ashx?c=auth (checks user
// name and password) and Preset.ashx (list folders, add and remove presets, add, remove and rename
// folders; the changes need the user's password). Answered from data/tunein.json; the links it hands out
// are TuneIn's own addresses. Outlines a signed-in user has among the presets say is_preset.
// Presets and folders change in memory. A refused call says so in the head's status and fault.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    /// <summary>
    /// Every request runs under one lock, because it reads and edits the shared in-memory copy of
    /// the loaded data, and the user is found by the username parameter before the path is
    /// dispatched. An unknown path, an Account command other than auth, or an unknown Preset
    /// command returns null rather than a reply. Browse picks its answer from the c parameter and
    /// from an id starting with "g" (a genre) or "p" (a show). Browse, Search and the presets list
    /// all build their station and show entries with Outline. Reply wraps each body in the head,
    /// adding a fault only when the status is not 200. New folder ids count up from "f2". A preset
    /// added without a folderId goes into the user's first folder.
    /// </summary>
    public sealed class TuneIn : WebService
    {
        private const string kBase = "http://opml.radiotime.com/";
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("tunein.json");
        private int iNextFolder = 2;

        public override IEnumerable<string> Hosts => new[] { "opml.radiotime.com" };

        public override WebReply Handle(WebRequest aRequest)
        {
            lock (iLock)
            {
                var user = iData["users"].Cast<JObject>().FirstOrDefault(u => (string)u["username"] == aRequest["username"]);
                switch (aRequest.Path)
                {
                    case "/Browse.ashx": return Browse(aRequest, user);
                    case "/Describe.ashx": return Describe(aRequest["id"]);
                    case "/Search.ashx": return Search(aRequest, user);
                    case "/Account.ashx":
                        return aRequest["c"] == "auth" ? Reply(SignedIn(aRequest, user) ? 200 : 401, new JArray(), "Invalid username or password") : null;
                    case "/Preset.ashx":
                        // Folders are listed with the user name alone; changes need the password.
                        if (user != null && aRequest["c"] == "listFolders")
                        {
                            return Reply(200, new JArray(user["folders"].Select(f => new JObject { ["element"] = "outline", ["type"] = "link", ["text"] = f["name"], ["guide_id"] = f["id"] })));
                        }
                        return SignedIn(aRequest, user) ? Preset(aRequest, user) : Reply(401, new JArray(), "Invalid username or password");
                }
                return null;
            }
        }

        private WebReply Browse(WebRequest aRequest, JObject aUser)
        {
            var id = aRequest["id"];
            switch (aRequest["c"])
            {
                case null when id == null:
                    var home = new JArray(iData["categories"].Select(c => Link((string)c["text"], "Browse.ashx?c=" + c["key"], (string)c["key"])));
                    if (aUser != null)
                    {
                        home.Insert(0, Link("Presets", "Browse.ashx?c=presets", "presets"));
                    }
                    return Reply(200, home);
                case null when id.StartsWith("g"):
                    var genre = iData["genres"].FirstOrDefault(g => (string)g["id"] == id);
                    return genre == null ? NotFound() : Reply(200, new JArray(genre["stations"].Select(s => Outline((string)s, aUser))));
                case null when id.StartsWith("p"):
                case "topics":
                    var show = Show(id);
                    if (show == null)
                    {
                        return NotFound();
                    }
                    return Reply(200, new JArray(show["topics"].Select(t => new JObject
                    {
                        ["element"] = "outline", ["type"] = "audio", ["item"] = "topic", ["text"] = t["text"], ["guide_id"] = t["id"],
                        ["URL"] = kBase + "Tune.ashx?id=" + t["id"], ["topic_duration"] = t["duration"], ["subtext"] = show["text"]
                    })));
                case "schedule":
                    var station = Station(id);
                    return station == null ? NotFound() : Reply(200, new JArray((station["schedule"] ?? new JArray()).Select(p => new JObject
                    {
                        ["element"] = "outline", ["type"] = "link", ["guide_id"] = p["id"], ["text"] = p["text"], ["start"] = p["start"], ["duration"] = p["duration"],
                        ["URL"] = kBase + "Browse.ashx?id=" + p["id"]
                    })));
                case "popular":
                    return Reply(200, new JArray(iData["popular"].Select(s => Outline((string)s, aUser))));
                case "presets":
                    return aUser == null ? Reply(400, new JArray(), "A username is required") : Reply(200, new JArray(aUser["presets"].Select(p => Outline((string)p["id"], aUser))));
            }
            var category = iData["categories"].FirstOrDefault(c => (string)c["key"] == aRequest["c"]);
            if (category == null)
            {
                return NotFound();
            }
            if (category["genres"] != null)
            {
                return Reply(200, new JArray(category["genres"].Select(g => iData["genres"].First(x => (string)x["id"] == (string)g))
                    .Select(g => Link((string)g["text"], "Browse.ashx?id=" + g["id"], null, (string)g["id"]))));
            }
            // A category of stations and shows comes in sections, as the service groups them.
            var sections = new JArray();
            foreach (var (kind, text) in new[] { ("stations", "Stations"), ("shows", "Shows") })
            {
                if (category[kind] != null)
                {
                    sections.Add(new JObject { ["element"] = "outline", ["text"] = text, ["key"] = kind, ["children"] = new JArray(category[kind].Select(s => Outline((string)s, aUser))) });
                }
            }
            return Reply(200, sections);
        }

        private WebReply Describe(string aId)
        {
            var station = Station(aId);
            if (station != null)
            {
                return Reply(200, new JArray(new JObject
                {
                    ["element"] = "station", ["guide_id"] = aId, ["name"] = station["text"], ["slogan"] = station["slogan"], ["description"] = station["description"],
                    ["location"] = station["location"], ["logo"] = station["image"]
                }));
            }
            var show = Show(aId);
            if (show != null)
            {
                return Reply(200, new JArray(new JObject
                {
                    ["element"] = "program", ["guide_id"] = aId, ["name"] = show["text"], ["description"] = show["description"], ["logo"] = show["image"]
                }));
            }
            return NotFound();
        }

        private WebReply Search(WebRequest aRequest, JObject aUser)
        {
            var query = aRequest["query"] ?? string.Empty;
            if (query.Length == 0)
            {
                return Reply(400, new JArray(), "query is required");
            }
            IEnumerable<JObject> found;
            if (aRequest["c"] == "artist")
            {
                found = iData["stations"].Where(s => s["artists"].Any(a => Matches(a, query))).Select(s => Outline((string)s["id"], aUser));
            }
            else
            {
                var kind = aRequest["types"] == "show" ? "shows" : "stations";
                found = iData[kind].Where(s => Matches(s["text"], query) || Matches(s["subtext"], query)).Select(s => Outline((string)s["id"], aUser));
            }
            var results = new JArray(found);
            if (results.Count == 0)
            {
                results.Add(new JObject { ["element"] = "outline", ["type"] = "text", ["text"] = "No results for " + aRequest["query"], ["key"] = "nodata" });
            }
            return Reply(200, results);
        }

        private WebReply Preset(WebRequest aRequest, JObject aUser)
        {
            var folders = (JArray)aUser["folders"];
            var presets = (JArray)aUser["presets"];
            var folder = folders.FirstOrDefault(f => (string)f["id"] == aRequest["folderId"]);
            switch (aRequest["c"])
            {
                case "add":
                    if (Station(aRequest["id"]) == null && Show(aRequest["id"]) == null)
                    {
                        return Reply(400, new JArray(), "Invalid id");
                    }
                    if (aRequest["folderId"] != null && folder == null)
                    {
                        return Reply(400, new JArray(), "Invalid folderId");
                    }
                    if (!presets.Any(p => (string)p["id"] == aRequest["id"]))
                    {
                        presets.Add(new JObject { ["folder"] = folder?["id"] ?? folders[0]["id"], ["id"] = aRequest["id"] });
                    }
                    return Reply(200, new JArray());
                case "remove":
                    var preset = presets.FirstOrDefault(p => (string)p["id"] == aRequest["id"]);
                    if (preset == null)
                    {
                        return Reply(400, new JArray(), "Not a preset");
                    }
                    preset.Remove();
                    return Reply(200, new JArray());
                case "addFolder":
                    if (string.IsNullOrEmpty(aRequest["name"]))
                    {
                        return Reply(400, new JArray(new JObject { ["element"] = "outline", ["type"] = "text", ["text"] = "A name is required" }));
                    }
                    folders.Add(new JObject { ["id"] = "f" + iNextFolder++, ["name"] = aRequest["name"] });
                    return Reply(200, new JArray(new JObject { ["element"] = "outline", ["type"] = "text", ["text"] = "Folder added" }));
                case "removeFolder":
                case "renameFolder":
                    // The first folder holds the presets added without a folder and stays.
                    if (folder == null || (aRequest["c"] == "removeFolder" && folder == folders[0]))
                    {
                        return Reply(400, new JArray(new JObject { ["element"] = "outline", ["type"] = "text", ["text"] = "Invalid folderId" }));
                    }
                    if (aRequest["c"] == "removeFolder")
                    {
                        presets.Where(p => (string)p["folder"] == (string)folder["id"]).ToList().ForEach(p => p.Remove());
                        folder.Remove();
                    }
                    else
                    {
                        folder["name"] = aRequest["name"];
                    }
                    return Reply(200, new JArray());
            }
            return null;
        }

        private static bool SignedIn(WebRequest aRequest, JObject aUser)
        {
            return aUser != null && (string)aUser["password"] == aRequest["password"];
        }

        private JObject Station(string aId)
        {
            return iData["stations"].Cast<JObject>().FirstOrDefault(s => (string)s["id"] == aId);
        }

        private JObject Show(string aId)
        {
            return iData["shows"].Cast<JObject>().FirstOrDefault(s => (string)s["id"] == aId);
        }

        /// <summary>
        /// A station is played from its Tune link, a show is browsed into its episodes.
        /// </summary>
        private JObject Outline(string aId, JObject aUser)
        {
            var station = Station(aId);
            var item = station ?? Show(aId);
            var outline = new JObject
            {
                ["element"] = "outline", ["type"] = station != null ? "audio" : "link", ["item"] = station != null ? "station" : "show",
                ["text"] = item["text"], ["subtext"] = item["subtext"], ["guide_id"] = aId, ["image"] = item["image"],
                ["URL"] = kBase + (station != null ? "Tune.ashx?id=" : "Browse.ashx?id=") + aId, ["preset_id"] = aId
            };
            if (station != null)
            {
                outline["bitrate"] = station["bitrate"];
            }
            if (aUser != null)
            {
                outline["is_preset"] = aUser["presets"].Any(p => (string)p["id"] == aId) ? "true" : "false";
            }
            return outline;
        }

        private static JObject Link(string aText, string aPath, string aKey, string aId = null)
        {
            var link = new JObject { ["element"] = "outline", ["type"] = "link", ["text"] = aText, ["URL"] = kBase + aPath };
            if (aKey != null)
            {
                link["key"] = aKey;
            }
            if (aId != null)
            {
                link["guide_id"] = aId;
            }
            return link;
        }

        private static WebReply NotFound()
        {
            return Reply(400, new JArray(), "Invalid id");
        }

        private static WebReply Reply(int aStatus, JArray aBody, string aFault = null)
        {
            var head = new JObject { ["status"] = aStatus.ToString() };
            if (aStatus != 200)
            {
                head["fault"] = aFault;
            }
            return WebReply.Json(new JObject { ["head"] = head, ["body"] = aBody });
        }
    }
}
