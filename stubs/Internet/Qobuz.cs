// Stand-in for the Qobuz web API (https://www.qobuz.com/api.json/0.2/<call>, every call with an app_id):
// the catalogue (featured albums and playlists, albums, artists with their albums, playlists, search)
// and, with a user_auth_token from user/login, the user's favourites, purchases and playlists, answered
// from data/qobuz.json. Favourites and playlists created, filled and deleted change in memory; lists are
// paged by limit/offset.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class Qobuz : WebService
    {
        private const string kPrefix = "/api.json/0.2/";
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("qobuz.json");
        private readonly Dictionary<string, JObject> iTokens = new Dictionary<string, JObject>();
        private readonly List<JObject> iPlaylists = new List<JObject>();
        private long iNextId = 5000;

        public Qobuz()
        {
            foreach (JObject playlist in iData["playlists"])
            {
                // Each entry of a playlist gets its own playlist_track_id, by which it is deleted.
                playlist["tracks"] = new JArray(playlist["tracks"].Select(t => Entry(t)));
                iPlaylists.Add(playlist);
            }
        }

        public override IEnumerable<string> Hosts => new[] { "www.qobuz.com" };

        public override WebReply Handle(WebRequest aRequest)
        {
            if (!aRequest.Path.StartsWith(kPrefix))
            {
                return null;
            }
            // Any non-empty app_id is accepted here, whereas Qobuz itself also rejects an app_id
            // it does not recognise.
            if (string.IsNullOrEmpty(aRequest["app_id"]))
            {
                return Error(400, "Invalid or missing app_id parameter");
            }
            lock (iLock)
            {
                return Catalogue(aRequest.Path.Substring(kPrefix.Length), aRequest);
            }
        }

        private IEnumerable<JObject> Albums => iData["albums"].Cast<JObject>();

        private IEnumerable<JObject> Artists => iData["artists"].Cast<JObject>();

        private IEnumerable<(JObject Track, JObject Album)> Tracks => Albums.SelectMany(a => a["tracks"].Select(t => ((JObject)t, a)));

        private WebReply Catalogue(string aCall, WebRequest aRequest)
        {
            var type = aRequest["type"];
            JObject json;
            switch (aCall)
            {
                case "user/login":
                    return Login(aRequest["username"], aRequest["password"]);
                case "album/getFeatured":
                    return Json("albums", Page(Albums.Where(a => Listed(a["featured"], type)).Select(AlbumJson), aRequest));
                case "playlist/getFeatured":
                    return Json("playlists", Page(iPlaylists.Where(p => Listed(p["featured"], type)).Select(PlaylistJson), aRequest));
                case "album/get":
                    var album = Albums.FirstOrDefault(a => Is(a, aRequest["album_id"]));
                    if (album == null)
                    {
                        return Error(404, "Album not found");
                    }
                    json = AlbumJson(album);
                    json["tracks"] = Page(album["tracks"].Select(t => TrackJson((JObject)t, album)), aRequest);
                    return WebReply.Json(json);
                case "artist/get":
                    var artist = Artists.FirstOrDefault(a => Is(a, aRequest["artist_id"]));
                    if (artist == null)
                    {
                        return Error(404, "Artist not found");
                    }
                    json = (JObject)artist.DeepClone();
                    var albums = Albums.Where(a => (string)a["artist"] == (string)artist["id"]).ToList();
                    json["albums_count"] = albums.Count;
                    if (aRequest["extra"] == "albums")
                    {
                        json["albums"] = Page(albums.Select(AlbumJson), aRequest);
                    }
                    return WebReply.Json(json);
                case "playlist/get":
                    var playlist = iPlaylists.FirstOrDefault(p => Is(p, aRequest["playlist_id"]));
                    if (playlist == null)
                    {
                        return Error(404, "Playlist not found");
                    }
                    json = PlaylistJson(playlist);
                    if (aRequest["extra"] == "tracks")
                    {
                        json["tracks"] = Page(playlist["tracks"].Select(EntryJson), aRequest);
                    }
                    return WebReply.Json(json);
                case "catalog/search":
                    return Search(aRequest);
            }
            JObject user;
            if (!iTokens.TryGetValue(aRequest["user_auth_token"] ?? string.Empty, out user))
            {
                return Error(401, "User authentication is required");
            }
            return UserCall(aCall, aRequest, user);
        }

        private WebReply Search(WebRequest aRequest)
        {
            var query = aRequest["query"] ?? string.Empty;
            if (query.Length == 0)
            {
                return Error(400, "query is required");
            }
            var type = aRequest["type"];
            var result = new JObject { ["query"] = aRequest["query"] };
            if (type == null || type == "albums")
            {
                result["albums"] = Page(Albums.Where(a => Matches(a["title"], query) || Matches(ArtistOf(a)["name"], query)).Select(AlbumJson), aRequest);
            }
            if (type == null || type == "artists")
            {
                result["artists"] = Page(Artists.Where(a => Matches(a["name"], query)), aRequest);
            }
            if (type == null || type == "tracks")
            {
                result["tracks"] = Page(Tracks.Where(t => Matches(t.Track["title"], query) || Matches(ArtistOf(t.Album)["name"], query)).Select(t => TrackJson(t.Track, t.Album)), aRequest);
            }
            if (type == null || type == "playlists")
            {
                result["playlists"] = Page(iPlaylists.Where(p => (bool)p["is_public"] && (Matches(p["name"], query) || Matches(p["description"], query))).Select(PlaylistJson), aRequest);
            }
            return WebReply.Json(result);
        }

        private WebReply Login(string aUsername, string aPassword)
        {
            var user = iData["users"].Cast<JObject>().FirstOrDefault(u => (string)u["login"] == aUsername && (string)u["password"] == aPassword);
            if (user == null)
            {
                return Error(401, "Invalid username/email and password combination");
            }
            var token = Guid.NewGuid().ToString("N");
            iTokens[token] = user;
            return WebReply.Json(new JObject { ["user"] = UserJson(user), ["user_auth_token"] = token });
        }

        private WebReply UserCall(string aCall, WebRequest aRequest, JObject aUser)
        {
            var type = aRequest["type"];
            var playlist = iPlaylists.FirstOrDefault(p => Is(p, aRequest["playlist_id"]) && (long)p["owner"] == (long)aUser["id"]);
            switch (aCall)
            {
                case "favorite/getUserFavorites":
                case "purchase/getUserPurchases":
                    var kind = type ?? "albums";
                    var ids = (aCall.StartsWith("favorite") ? aUser["favorites"] : aUser["purchases"])[kind];
                    if (ids == null)
                    {
                        return Error(400, "Invalid type");
                    }
                    return Json(kind, Page(ids.Select(id => Find(kind, (string)id)).Where(o => o != null), aRequest), aUser);
                case "favorite/create":
                case "favorite/delete":
                    foreach (var kind2 in new[] { "albums", "artists", "tracks" })
                    {
                        var favourites = (JArray)aUser["favorites"][kind2];
                        foreach (var id in Split(aRequest[kind2.TrimEnd('s') + "_ids"]))
                        {
                            if (Find(kind2, id) == null)
                            {
                                return Error(400, "Invalid " + kind2.TrimEnd('s') + " id: " + id);
                            }
                            favourites.Where(f => (string)f == id).ToList().ForEach(f => f.Remove());
                            if (aCall == "favorite/create")
                            {
                                favourites.Add(Find(kind2, id)["id"].DeepClone());
                            }
                        }
                    }
                    return WebReply.Json(new JObject { ["status"] = "success" });
                case "playlist/getUserPlaylists":
                    return Json("playlists", Page(iPlaylists.Where(p => (long)p["owner"] == (long)aUser["id"]).Select(PlaylistJson), aRequest), aUser);
                case "playlist/create":
                    if (string.IsNullOrEmpty(aRequest["name"]))
                    {
                        return Error(400, "name is required");
                    }
                    playlist = new JObject
                    {
                        ["id"] = iNextId++, ["name"] = aRequest["name"], ["description"] = aRequest["description"] ?? string.Empty,
                        ["is_public"] = aRequest["is_public"] == "1", ["owner"] = aUser["id"], ["featured"] = new JArray(), ["tracks"] = new JArray()
                    };
                    iPlaylists.Add(playlist);
                    return WebReply.Json(PlaylistJson(playlist));
            }
            if (playlist == null)
            {
                return aCall.StartsWith("playlist/") ? Error(404, "Playlist not found") : null;
            }
            switch (aCall)
            {
                case "playlist/delete":
                    iPlaylists.Remove(playlist);
                    return WebReply.Json(new JObject { ["status"] = "success" });
                case "playlist/addTracks":
                    var ids = Split(aRequest["track_ids"]).ToList();
                    if (ids.Count == 0 || ids.Any(id => Find("tracks", id) == null))
                    {
                        return Error(400, "Invalid track_ids");
                    }
                    ids.ForEach(id => ((JArray)playlist["tracks"]).Add(Entry(Find("tracks", id)["id"])));
                    return WebReply.Json(PlaylistJson(playlist));
                case "playlist/deleteTracks":
                    var entries = Split(aRequest["playlist_track_ids"]).ToList();
                    playlist["tracks"].Where(e => entries.Contains((string)e["playlist_track_id"])).ToList().ForEach(e => e.Remove());
                    return WebReply.Json(PlaylistJson(playlist));
            }
            return null;
        }

        private JObject Find(string aKind, string aId)
        {
            switch (aKind)
            {
                case "albums": return Albums.Where(a => Is(a, aId)).Select(AlbumJson).FirstOrDefault();
                case "artists": return Artists.FirstOrDefault(a => Is(a, aId));
                case "tracks": return Tracks.Where(t => Is(t.Track, aId)).Select(t => TrackJson(t.Track, t.Album)).FirstOrDefault();
            }
            return null;
        }

        private JObject ArtistOf(JObject aAlbum)
        {
            return Artists.First(a => (string)a["id"] == (string)aAlbum["artist"]);
        }

        private JObject AlbumJson(JObject aAlbum)
        {
            var json = (JObject)aAlbum.DeepClone();
            json.Remove("tracks");
            json.Remove("featured");
            json["artist"] = ArtistOf(aAlbum).DeepClone();
            json["tracks_count"] = aAlbum["tracks"].Count();
            json["duration"] = aAlbum["tracks"].Sum(t => (int)t["duration"]);
            // Every album is marked streamable in this stub, whereas the Qobuz catalogue can
            // return albums with streamable set to false.
            json["streamable"] = true;
            return json;
        }

        private JObject TrackJson(JObject aTrack, JObject aAlbum)
        {
            var json = (JObject)aTrack.DeepClone();
            json["album"] = AlbumJson(aAlbum);
            json["performer"] = ArtistOf(aAlbum).DeepClone();
            json["streamable"] = true;
            json["hires"] = aAlbum["hires"];
            return json;
        }

        private JObject Entry(JToken aTrackId)
        {
            return new JObject { ["playlist_track_id"] = iNextId++, ["id"] = aTrackId.DeepClone() };
        }

        private JObject EntryJson(JToken aEntry)
        {
            var json = Find("tracks", (string)aEntry["id"]);
            json["playlist_track_id"] = aEntry["playlist_track_id"];
            return json;
        }

        private JObject PlaylistJson(JObject aPlaylist)
        {
            var owner = iData["users"].FirstOrDefault(u => (long)u["id"] == (long)aPlaylist["owner"]);
            // users_count is always 0 in this stub, whereas Qobuz reports how many users follow
            // the playlist.
            return new JObject
            {
                ["id"] = aPlaylist["id"], ["name"] = aPlaylist["name"], ["description"] = aPlaylist["description"],
                ["is_public"] = aPlaylist["is_public"], ["users_count"] = 0,
                ["owner"] = new JObject { ["id"] = aPlaylist["owner"], ["name"] = owner == null ? "Qobuz" : owner["login"] },
                ["tracks_count"] = aPlaylist["tracks"].Count(),
                ["duration"] = aPlaylist["tracks"].Sum(e => (int)Find("tracks", (string)e["id"])["duration"])
            };
        }

        private static JObject UserJson(JObject aUser)
        {
            return new JObject { ["id"] = aUser["id"], ["login"] = aUser["login"], ["display_name"] = aUser["display_name"] };
        }

        private static bool Is(JObject aObject, string aId)
        {
            return aId != null && (string)aObject["id"] == aId;
        }

        private static bool Listed(JToken aList, string aValue)
        {
            return aList.Any(v => (string)v == aValue);
        }

        private static IEnumerable<string> Split(string aIds)
        {
            return (aIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        private static JObject Page(IEnumerable<JObject> aItems, WebRequest aRequest)
        {
            var items = aItems.ToList();
            var (offset, limit) = aRequest.Window(50);
            return new JObject
            {
                ["total"] = items.Count, ["limit"] = limit, ["offset"] = offset,
                ["items"] = new JArray(items.Skip(offset).Take(limit))
            };
        }

        private static WebReply Json(string aKey, JObject aPage, JObject aUser = null)
        {
            var json = new JObject { [aKey] = aPage };
            if (aUser != null)
            {
                json["user"] = UserJson(aUser);
            }
            return WebReply.Json(json);
        }

        private static WebReply Error(int aStatus, string aMessage)
        {
            return WebReply.Json(new JObject { ["status"] = "error", ["code"] = aStatus, ["message"] = aMessage }, aStatus);
        }
    }
}
