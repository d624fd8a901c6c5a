// Stand-in for TIDAL: its sign-in (login.tidal.com/authorize, a form that redirects back with a
// code; link.tidal.com/<user code>, where a device code is approved), its OAuth server
// (auth.tidal.com/v1/oauth2/token for code, refresh and device-code grants, and
// oauth2/device_authorization) and the parts of its API (api.tidal.com/v1/) the app calls, every
// call with a bearer token: sessions, users, subscription, browse roots and their lists, artists,
// albums, playlists, search, and the user's favourites and playlists. Answered from data/tidal.json;
// codes, tokens, favourites and playlists change in memory; lists are paged by limit/offset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class Tidal : WebService
    {
        private const string kApi = "/v1/";
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("tidal.json");
        private readonly Dictionary<string, JObject> iCodes = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> iDeviceCodes = new Dictionary<string, JObject>();
        private readonly Dictionary<string, (JObject User, DateTime Expiry)> iAccessTokens = new Dictionary<string, (JObject, DateTime)>();
        private readonly Dictionary<string, JObject> iRefreshTokens = new Dictionary<string, JObject>();
        private readonly List<JObject> iPlaylists;
        private readonly TimeSpan iTokenLifetime;
        private int iNextId = 100;

        public Tidal()
        {
            iPlaylists = iData["playlists"].Cast<JObject>().ToList();
            iTokenLifetime = TimeSpan.FromSeconds((int)iData["tokenLifetime"]);
        }

        public override IEnumerable<string> Hosts => new[] { "api.tidal.com", "auth.tidal.com", "login.tidal.com", "link.tidal.com" };

        public override WebReply Handle(WebRequest aRequest)
        {
            lock (iLock)
            {
                var path = aRequest.Path;
                if (path == "/v1/oauth2/token" && aRequest.Method == "POST")
                {
                    return Token(aRequest);
                }
                if (path == "/v1/oauth2/device_authorization" && aRequest.Method == "POST")
                {
                    return DeviceAuthorization(aRequest);
                }
                if (path == "/authorize")
                {
                    return Authorize(aRequest);
                }
                if (path.StartsWith(kApi))
                {
                    if (!Bearer(aRequest, out var user))
                    {
                        return Error(401, 6001, "The token has expired or is invalid");
                    }
                    return Api(aRequest, path.Substring(kApi.Length).TrimEnd('/').Split('/'), user);
                }
                var code = path.Trim('/');
                var device = iDeviceCodes.Values.FirstOrDefault(d => (string)d["userCode"] == code);
                return device == null ? null : Approve(aRequest, device);
            }
        }

        // Sign-in and tokens

        private WebReply Authorize(WebRequest aRequest)
        {
            if (aRequest["response_type"] != "code" || string.IsNullOrEmpty(aRequest["client_id"]) || string.IsNullOrEmpty(aRequest["redirect_uri"]) || aRequest["code_challenge_method"] != "S256")
            {
                return WebReply.Text("Invalid authorization request", "text/plain", 400);
            }
            if (aRequest.Method != "POST")
            {
                return WebReply.SignInForm("Sign in to TIDAL");
            }
            var user = SignIn(aRequest);
            if (user == null)
            {
                return WebReply.SignInForm("Wrong user name or password", 401);
            }
            var code = NewSecret();
            iCodes[code] = new JObject
            {
                ["user"] = user["id"], ["client_id"] = aRequest["client_id"], ["redirect_uri"] = aRequest["redirect_uri"], ["challenge"] = aRequest["code_challenge"]
            };
            return WebReply.Redirect(aRequest["redirect_uri"] + (aRequest["redirect_uri"].Contains('?') ? "&" : "?") + "code=" + code);
        }

        private WebReply DeviceAuthorization(WebRequest aRequest)
        {
            if (string.IsNullOrEmpty(aRequest["client_id"]))
            {
                return OAuthError("invalid_client", "client_id is required");
            }
            var userCode = new string(Enumerable.Range(0, 5).Select(i => (char)('A' + RandomNumberGenerator.GetInt32(26))).ToArray());
            var lifetime = (int)iData["deviceCodeLifetime"];
            var device = new JObject
            {
                ["deviceCode"] = NewSecret(), ["userCode"] = userCode, ["client_id"] = aRequest["client_id"],
                ["expires"] = DateTime.UtcNow.AddSeconds(lifetime), ["user"] = null
            };
            iDeviceCodes[(string)device["deviceCode"]] = device;
            return WebReply.Json(new JObject
            {
                ["deviceCode"] = device["deviceCode"], ["userCode"] = userCode, ["verificationUri"] = "link.tidal.com",
                ["verificationUriComplete"] = "link.tidal.com/" + userCode, ["expiresIn"] = lifetime, ["interval"] = 1
            });
        }

        private WebReply Approve(WebRequest aRequest, JObject aDevice)
        {
            if (aRequest.Method != "POST")
            {
                return WebReply.SignInForm("Sign in to link your device");
            }
            var user = SignIn(aRequest);
            if (user == null)
            {
                return WebReply.SignInForm("Wrong user name or password", 401);
            }
            aDevice["user"] = user["id"];
            return WebReply.Text("<html><body>Your device is linked.</body></html>", "text/html");
        }

        private WebReply Token(WebRequest aRequest)
        {
            JObject user;
            switch (aRequest["grant_type"])
            {
                case "authorization_code":
                    if (!iCodes.TryGetValue(aRequest["code"] ?? string.Empty, out var code))
                    {
                        return OAuthError("invalid_grant", "Unknown or used code");
                    }
                    iCodes.Remove(aRequest["code"]);
                    var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(aRequest["code_verifier"] ?? string.Empty)));
                    if ((string)code["client_id"] != aRequest["client_id"] || (string)code["redirect_uri"] != aRequest["redirect_uri"] || (string)code["challenge"] != challenge)
                    {
                        return OAuthError("invalid_grant", "The code does not belong to this request");
                    }
                    return Tokens(User((int)code["user"]), NewSecret());
                case "refresh_token":
                    if (!iRefreshTokens.TryGetValue(aRequest["refresh_token"] ?? string.Empty, out user))
                    {
                        return OAuthError("invalid_grant", "Unknown refresh token");
                    }
                    return Tokens(user, aRequest["refresh_token"]);
                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!iDeviceCodes.TryGetValue(aRequest["device_code"] ?? string.Empty, out var device) || (string)device["client_id"] != aRequest["client_id"])
                    {
                        return OAuthError("invalid_grant", "Unknown device code");
                    }
                    if ((DateTime)device["expires"] < DateTime.UtcNow)
                    {
                        iDeviceCodes.Remove(aRequest["device_code"]);
                        return OAuthError("expired_token", "The device code has expired");
                    }
                    if (device["user"].Type == JTokenType.Null)
                    {
                        return OAuthError("authorization_pending", "The user has not yet approved this device");
                    }
                    iDeviceCodes.Remove(aRequest["device_code"]);
                    return Tokens(User((int)device["user"]), NewSecret());
            }
            return OAuthError("unsupported_grant_type", "Unknown grant_type");
        }

        private WebReply Tokens(JObject aUser, string aRefreshToken)
        {
            var access = NewSecret();
            iAccessTokens[access] = (aUser, DateTime.UtcNow + iTokenLifetime);
            iRefreshTokens[aRefreshToken] = aUser;
            return WebReply.Json(new JObject
            {
                ["access_token"] = access, ["refresh_token"] = aRefreshToken, ["token_type"] = "Bearer", ["expires_in"] = (int)iTokenLifetime.TotalSeconds,
                ["user"] = new JObject { ["userId"] = aUser["id"], ["username"] = aUser["username"], ["countryCode"] = aUser["countryCode"] }
            });
        }

        private bool Bearer(WebRequest aRequest, out JObject aUser)
        {
            aUser = null;
            if (!iAccessTokens.TryGetValue(aRequest.BearerToken ?? string.Empty, out var token) || token.Expiry < DateTime.UtcNow)
            {
                return false;
            }
            aUser = token.User;
            return true;
        }

        private JObject SignIn(WebRequest aRequest)
        {
            return iData["users"].Cast<JObject>().FirstOrDefault(u => (string)u["username"] == aRequest["username"] && (string)u["password"] == aRequest["password"]);
        }

        private static string NewSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        // API

        private WebReply Api(WebRequest aRequest, string[] aPath, JObject aUser)
        {
            var get = aRequest.Method == "GET";
            var first = aPath[0];
            var id = aPath.Length > 1 ? aPath[1] : null;
            var rest = string.Join("/", aPath.Skip(2));
            if (first == "sessions" && get)
            {
                return WebReply.Json(new JObject { ["sessionId"] = NewSecret(), ["userId"] = aUser["id"], ["countryCode"] = aUser["countryCode"] });
            }
            if (iData["roots"][first] != null && get)
            {
                return Root(aRequest, first, id, rest);
            }
            switch (first)
            {
                case "users":
                    if (id != (string)aUser["id"])
                    {
                        return Error(403, 4005, "Not allowed for this user");
                    }
                    return UserCall(aRequest, aPath.Skip(2).ToArray(), aUser);
                case "artists" when get:
                    var artist = Artists.FirstOrDefault(a => (string)a["id"] == id);
                    if (artist == null)
                    {
                        return Error(404, 2001, "Artist not found");
                    }
                    var albums = Albums.Where(a => (string)a["artist"] == id);
                    switch (rest)
                    {
                        case "": return WebReply.Json(ArtistJson(artist));
                        case "bio": return WebReply.Json(new JObject { ["source"] = "TIDAL", ["text"] = artist["bio"] });
                        case "albums": return Page(albums.Select(AlbumJson), aRequest);
                        case "toptracks": return Page(albums.SelectMany(a => TracksOf(a)), aRequest);
                    }
                    return null;
                case "albums" when get:
                    var album = Albums.FirstOrDefault(a => (string)a["id"] == id);
                    if (album == null)
                    {
                        return Error(404, 2001, "Album not found");
                    }
                    switch (rest)
                    {
                        case "": return WebReply.Json(AlbumJson(album));
                        case "tracks": return Page(TracksOf(album), aRequest);
                        case "credits":
                            return WebReply.Json(new JArray((album["credits"] ?? new JArray()).Select(c => new JObject
                            {
                                ["type"] = c["type"], ["contributors"] = new JArray(c["contributors"].Select(a => ArtistJson(Artists.First(x => (string)x["id"] == (string)a))))
                            })));
                    }
                    return null;
                case "playlists":
                    return PlaylistCall(aRequest, id, aPath.Skip(2).ToArray(), aUser);
                case "search" when get:
                    var query = aRequest["query"] ?? string.Empty;
                    switch (id)
                    {
                        case "albums": return Page(Albums.Where(a => Matches(a["title"], query) || Matches(ArtistOf(a)["name"], query)).Select(AlbumJson), aRequest);
                        case "artists": return Page(Artists.Where(a => Matches(a["name"], query)).Select(ArtistJson), aRequest);
                        case "tracks": return Page(Albums.SelectMany(a => TracksOf(a)).Where(t => Matches(t["title"], query) || Matches(t["artist"]["name"], query)), aRequest);
                        case "playlists": return Page(iPlaylists.Where(p => p["owner"] == null && (Matches(p["title"], query) || Matches(p["description"], query))).Select(PlaylistJson), aRequest);
                    }
                    return null;
            }
            return null;
        }

        /// <summary>
        /// A root lists its entries (with what kinds of list each has); an entry's kind is a paged
        /// list.
        /// </summary>
        private WebReply Root(WebRequest aRequest, string aRoot, string aPath, string aKind)
        {
            var entries = iData["roots"][aRoot];
            if (aPath == null)
            {
                return WebReply.Json(new JArray(entries.Select(e => new JObject
                {
                    ["name"] = e["name"], ["path"] = e["path"], ["image"] = e["image"],
                    ["hasAlbums"] = e["albums"] != null, ["hasArtists"] = e["artists"] != null, ["hasPlaylists"] = e["playlists"] != null, ["hasTracks"] = e["tracks"] != null
                })));
            }
            var entry = entries.FirstOrDefault(e => (string)e["path"] == aPath);
            if (entry == null || entry[aKind] == null)
            {
                return Error(404, 2001, "Not found");
            }
            var ids = entry[aKind].Select(i => (string)i);
            return Page(ids.Select(i => Find(aKind, i)), aRequest);
        }

        private WebReply UserCall(WebRequest aRequest, string[] aPath, JObject aUser)
        {
            var call = string.Join("/", aPath);
            switch (aRequest.Method + " " + call)
            {
                case "GET ":
                    return WebReply.Json(new JObject { ["id"] = aUser["id"], ["username"] = aUser["username"], ["firstName"] = aUser["firstName"], ["countryCode"] = aUser["countryCode"] });
                case "GET subscription":
                    return WebReply.Json(aUser["subscription"]);
                case "GET favorites/ids":
                    return WebReply.Json(aUser["favorites"]);
                case "GET playlists":
                    return Page(iPlaylists.Where(p => (int?)p["owner"] == (int)aUser["id"]).Select(PlaylistJson), aRequest);
                case "POST playlists":
                    if (string.IsNullOrEmpty(aRequest["title"]))
                    {
                        return Error(400, 1002, "title is required");
                    }
                    var playlist = new JObject
                    {
                        ["uuid"] = "pl-u" + iNextId++, ["title"] = aRequest["title"], ["description"] = aRequest["description"] ?? string.Empty,
                        ["squareImage"] = null, ["owner"] = aUser["id"], ["tracks"] = new JArray()
                    };
                    iPlaylists.Add(playlist);
                    return WebReply.Json(PlaylistJson(playlist), 201);
            }
            if (aPath.Length < 2 || aPath[0] != "favorites")
            {
                return null;
            }
            var kind = aPath[1];
            var key = kind.TrimEnd('s').ToUpperInvariant();
            var favourites = (JArray)aUser["favorites"][key];
            if (favourites == null)
            {
                return null;
            }
            var itemKey = kind == "playlists" ? "uuid" : kind.TrimEnd('s') + "Id";
            switch (aRequest.Method)
            {
                case "GET" when aPath.Length == 2:
                    var items = favourites.Select(f => Find(kind, (string)f)).Where(i => i != null);
                    if (aRequest["order"] == "NAME")
                    {
                        items = aRequest["orderDirection"] == "DESC" ? items.OrderByDescending(i => (string)(i["name"] ?? i["title"])) : items.OrderBy(i => (string)(i["name"] ?? i["title"]));
                    }
                    // Every favourite carries the same fixed created time in this stub, whereas
                    // TIDAL gives the time each item was added to the favourites.
                    return Page(items.Select(i => new JObject { ["created"] = "2024-01-01T00:00:00.000+0000", ["item"] = i }), aRequest);
                case "POST" when aPath.Length == 2:
                    var ids = (aRequest[itemKey] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                    if (ids.Length == 0 || ids.Any(i => Find(kind, i) == null))
                    {
                        return Error(404, 2001, "Item not found");
                    }
                    foreach (var i in ids.Where(i => !favourites.Any(f => (string)f == i)))
                    {
                        favourites.Add(i);
                    }
                    return WebReply.Json(new JObject());
                case "DELETE" when aPath.Length == 3:
                    var existing = favourites.FirstOrDefault(f => (string)f == aPath[2]);
                    if (existing == null)
                    {
                        return Error(404, 2001, "Not a favourite");
                    }
                    existing.Remove();
                    return WebReply.Json(new JObject());
            }
            return null;
        }

        private WebReply PlaylistCall(WebRequest aRequest, string aUuid, string[] aPath, JObject aUser)
        {
            var playlist = iPlaylists.FirstOrDefault(p => (string)p["uuid"] == aUuid);
            if (playlist == null)
            {
                return Error(404, 2001, "Playlist not found");
            }
            var tracks = (JArray)playlist["tracks"];
            if (aRequest.Method == "GET")
            {
                switch (string.Join("/", aPath))
                {
                    case "": return WebReply.Json(PlaylistJson(playlist));
                    case "tracks": return Page(tracks.Select(t => Find("tracks", (string)t)), aRequest);
                }
                return null;
            }
            if ((int?)playlist["owner"] != (int)aUser["id"])
            {
                return Error(403, 4005, "Not the owner of this playlist");
            }
            if (aRequest.Method == "DELETE" && aPath.Length == 0)
            {
                iPlaylists.Remove(playlist);
                return WebReply.Status(204);
            }
            if (aRequest.Method == "POST" && aPath.Length == 1 && aPath[0] == "items")
            {
                var ids = (aRequest["trackIds"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                var missing = ids.Where(i => Find("tracks", i) == null).ToList();
                if (ids.Length == 0 || (missing.Any() && aRequest["onArtifactNotFound"] == "FAIL"))
                {
                    return Error(404, 2001, "Track not found");
                }
                var added = ids.Except(missing).ToList();
                added.ForEach(i => tracks.Add(int.Parse(i)));
                return WebReply.Json(new JObject { ["addedItemIds"] = new JArray(added.Select(int.Parse)) });
            }
            if (aRequest.Method == "DELETE" && aPath.Length == 2 && aPath[0] == "items")
            {
                var range = aPath[1].Split(',');
                if (range.Length != 2 || !int.TryParse(range[0], out var start) || !int.TryParse(range[1], out var count) || start < 0 || count < 0 || start + count > tracks.Count)
                {
                    return Error(400, 1002, "Invalid item range");
                }
                tracks.Where((t, i) => i >= start && i < start + count).ToList().ForEach(t => t.Remove());
                return WebReply.Status(204);
            }
            return null;
        }

        // Shapes

        private IEnumerable<JObject> Artists => iData["artists"].Cast<JObject>();

        private IEnumerable<JObject> Albums => iData["albums"].Cast<JObject>();

        private JObject User(int aId)
        {
            return iData["users"].Cast<JObject>().First(u => (int)u["id"] == aId);
        }

        private JObject Find(string aKind, string aId)
        {
            switch (aKind)
            {
                case "albums": return Albums.Where(a => (string)a["id"] == aId).Select(AlbumJson).FirstOrDefault();
                case "artists": return Artists.Where(a => (string)a["id"] == aId).Select(ArtistJson).FirstOrDefault();
                case "tracks": return Albums.SelectMany(a => TracksOf(a)).FirstOrDefault(t => (string)t["id"] == aId);
                case "playlists": return iPlaylists.Where(p => (string)p["uuid"] == aId).Select(PlaylistJson).FirstOrDefault();
            }
            return null;
        }

        private JObject ArtistOf(JObject aAlbum)
        {
            return Artists.First(a => (string)a["id"] == (string)aAlbum["artist"]);
        }

        private static JObject ArtistJson(JObject aArtist)
        {
            return new JObject { ["id"] = aArtist["id"], ["name"] = aArtist["name"], ["picture"] = aArtist["picture"] };
        }

        private JObject AlbumJson(JObject aAlbum)
        {
            return new JObject
            {
                ["id"] = aAlbum["id"], ["title"] = aAlbum["title"], ["releaseDate"] = aAlbum["releaseDate"], ["cover"] = aAlbum["cover"],
                ["numberOfTracks"] = aAlbum["tracks"].Count(), ["duration"] = aAlbum["tracks"].Sum(t => (int)t["duration"]),
                ["type"] = "ALBUM", ["artist"] = ArtistJson(ArtistOf(aAlbum))
            };
        }

        /// <summary>
        /// Tracks are numbered by their place on their volume (disc), volume 1 unless given.
        /// </summary>
        private IEnumerable<JObject> TracksOf(JObject aAlbum)
        {
            var tracks = aAlbum["tracks"].Cast<JObject>().ToList();
            return tracks.Select(t =>
            {
                var volume = (int?)t["volumeNumber"] ?? 1;
                return new JObject
                {
                    ["id"] = t["id"], ["title"] = t["title"], ["duration"] = t["duration"], ["volumeNumber"] = volume,
                    ["trackNumber"] = tracks.TakeWhile(x => x != t).Count(x => ((int?)x["volumeNumber"] ?? 1) == volume) + 1,
                    ["artist"] = ArtistJson(ArtistOf(aAlbum)),
                    ["album"] = new JObject { ["id"] = aAlbum["id"], ["title"] = aAlbum["title"], ["cover"] = aAlbum["cover"] }
                };
            });
        }

        private JObject PlaylistJson(JObject aPlaylist)
        {
            var tracks = aPlaylist["tracks"].Select(t => Find("tracks", (string)t)).ToList();
            return new JObject
            {
                ["uuid"] = aPlaylist["uuid"], ["title"] = aPlaylist["title"], ["description"] = aPlaylist["description"],
                ["squareImage"] = aPlaylist["squareImage"], ["type"] = aPlaylist["owner"] == null ? "EDITORIAL" : "USER",
                ["creator"] = new JObject { ["id"] = aPlaylist["owner"] ?? 0 },
                ["numberOfTracks"] = tracks.Count, ["duration"] = tracks.Sum(t => (int)t["duration"])
            };
        }

        private static WebReply Page(IEnumerable<JObject> aItems, WebRequest aRequest)
        {
            var items = aItems.ToList();
            var (offset, limit) = aRequest.Window(10);
            return WebReply.Json(new JObject
            {
                ["limit"] = limit, ["offset"] = offset, ["totalNumberOfItems"] = items.Count,
                ["items"] = new JArray(items.Skip(offset).Take(limit))
            });
        }

        private static WebReply Error(int aStatus, int aSubStatus, string aMessage)
        {
            return WebReply.Json(new JObject { ["status"] = aStatus, ["subStatus"] = aSubStatus, ["userMessage"] = aMessage }, aStatus);
        }

        private static WebReply OAuthError(string aError, string aDescription)
        {
            return WebReply.Json(new JObject { ["error"] = aError, ["error_description"] = aDescription }, 400);
        }
    }
}
