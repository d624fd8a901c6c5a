// Stand-in for a media server on the network (a host): a media endpoint over the small catalogue in
// data/media-server.json (artists, their albums, the albums' tracks, the tracks' composers; no genres), which its
// sessions browse, list, link, match and search.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    public class StandInMediaServer : StandInDevice
    {
        private static readonly ITagManager kTags = new TagManager();
        private readonly Catalogue iCatalogue;

        public StandInMediaServer(IWatchableThread aThread, string aUdn, string aName, IEnumerable<string> aAttributes)
            : base(aThread, aUdn)
        {
            Name = aName;
            Attributes = aAttributes.Any() ? aAttributes.ToList() : new List<string> { "Browse", "List", "Search" };
            iCatalogue = new Catalogue(Path.Combine(AppContext.BaseDirectory, "data", "media-server.json"), aUdn);
        }

        public string Name { get; }

        public IEnumerable<string> Attributes { get; }

        public override bool HasService(Type aServiceType)
        {
            return aServiceType == typeof(IProxyMediaEndpoint);
        }

        protected override object CreateProxy(Type aServiceType)
        {
            return new Endpoint(this);
        }

        private class Catalogue
        {
            public readonly List<MediaDatum> Artists = new List<MediaDatum>();
            public readonly List<MediaDatum> Albums = new List<MediaDatum>();
            public readonly List<MediaDatum> Tracks = new List<MediaDatum>();
            public readonly List<MediaDatum> Composers = new List<MediaDatum>();

            public Catalogue(string aPath, string aUdn)
            {
                using (var json = JsonDocument.Parse(File.ReadAllText(aPath)))
                {
                    foreach (var artist in json.RootElement.GetProperty("artists").EnumerateArray())
                    {
                        var name = artist.GetProperty("name").GetString();
                        var artistDatum = new MediaDatum("artist/" + name, kTags.Audio.Artist, kTags.Audio.Album);
                        artistDatum.Add(kTags.Audio.Artist, name);
                        artistDatum.Add(kTags.Container.Title, name);
                        Artists.Add(artistDatum);
                        foreach (var album in artist.GetProperty("albums").EnumerateArray())
                        {
                            var id = album.GetProperty("id").GetString();
                            var title = album.GetProperty("title").GetString();
                            var artwork = string.Format("http://127.0.0.1/{0}/artwork/{1}.jpg", aUdn, id);
                            var albumDatum = new MediaDatum("album/" + id, kTags.Audio.Album);
                            albumDatum.Add(kTags.Audio.Title, title);
                            albumDatum.Add(kTags.Audio.AlbumTitle, title);
                            albumDatum.Add(kTags.Container.Title, title);
                            albumDatum.Add(kTags.Audio.Artist, name);
                            albumDatum.Add(kTags.Audio.Year, album.GetProperty("year").GetString());
                            albumDatum.Add(kTags.Audio.Artwork, artwork);
                            Albums.Add(albumDatum);
                            var number = 1;
                            foreach (var track in album.GetProperty("tracks").EnumerateArray())
                            {
                                var trackId = track.GetProperty("id").GetString();
                                var composer = track.GetProperty("composer").GetString();
                                var trackDatum = new MediaDatum("track/" + trackId);
                                trackDatum.Add(kTags.Audio.Title, track.GetProperty("title").GetString());
                                trackDatum.Add(kTags.Audio.Artist, name);
                                trackDatum.Add(kTags.Audio.AlbumTitle, title);
                                trackDatum.Add(kTags.Audio.Composer, composer);
                                trackDatum.Add(kTags.Audio.Track, (number++).ToString());
                                trackDatum.Add(kTags.Audio.Duration, track.GetProperty("duration").GetInt32().ToString());
                                trackDatum.Add(kTags.Audio.Artwork, artwork);
                                trackDatum.Add(kTags.Audio.Uri, string.Format("http://127.0.0.1/{0}/music/{1}.flac", aUdn, trackId));
                                Tracks.Add(trackDatum);
                                if (!Composers.Any(c => c[kTags.Audio.Composer].Value == composer))
                                {
                                    var composerDatum = new MediaDatum("composer/" + composer, kTags.Audio.Composer, kTags.Audio.Album);
                                    composerDatum.Add(kTags.Audio.Composer, composer);
                                    composerDatum.Add(kTags.Container.Title, composer);
                                    Composers.Add(composerDatum);
                                }
                            }
                        }
                    }
                }
                Composers.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
            }

            public IEnumerable<MediaDatum> Of(ITag aTag)
            {
                if (aTag == kTags.Audio.Artist) return Artists;
                if (aTag == kTags.Audio.Album) return Albums;
                if (aTag == kTags.Audio.Track) return Tracks;
                if (aTag == kTags.Audio.Composer) return Composers;
                if (aTag == kTags.Audio.Genre) return Enumerable.Empty<MediaDatum>();
                throw new NotSupportedException("Cannot list " + aTag.FullName);
            }

            /// <summary>
            /// The items a tag's value leads to: an artist's and a composer's albums, an album's tracks.
            /// </summary>
            public IEnumerable<MediaDatum> Link(ITag aTag, string aValue)
            {
                if (aTag == kTags.Audio.Artist)
                {
                    return Albums.Where(a => a[kTags.Audio.Artist].Value == aValue);
                }
                if (aTag == kTags.Audio.Composer)
                {
                    var titles = Tracks.Where(t => t[kTags.Audio.Composer].Value == aValue).Select(t => t[kTags.Audio.AlbumTitle].Value).ToList();
                    return Albums.Where(a => titles.Contains(a[kTags.Audio.AlbumTitle].Value));
                }
                if (aTag == kTags.Audio.Album || aTag == kTags.Audio.AlbumTitle)
                {
                    return Tracks.Where(t => t[kTags.Audio.AlbumTitle].Value == aValue);
                }
                throw new NotSupportedException("Cannot link " + aTag.FullName);
            }

            public IEnumerable<MediaDatum> Browse(IMediaDatum aDatum)
            {
                var type = aDatum == null ? null : aDatum.Type.FirstOrDefault();
                if (type == null)
                {
                    return Artists;
                }
                if (type == kTags.Audio.Album)
                {
                    return Link(kTags.Audio.AlbumTitle, aDatum[kTags.Audio.AlbumTitle].Value);
                }
                return Link(type, aDatum[type].Value);
            }

            private static bool Contains(IMediaMetadata aDatum, ITag aTag, string aValue)
            {
                var value = aDatum[aTag]?.Value;
                return value != null && value.IndexOf(aValue, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            public IEnumerable<MediaDatum> Match(ITag aTag, string aValue)
            {
                // a match on a title finds tracks, on an album title albums
                if (aTag == kTags.Audio.Title) return Tracks.Where(d => Contains(d, aTag, aValue));
                if (aTag == kTags.Audio.AlbumTitle) return Albums.Where(d => Contains(d, aTag, aValue));
                return Of(aTag).Where(d => Contains(d, aTag == kTags.Audio.Album || aTag == kTags.Audio.Track ? kTags.Audio.Title : aTag, aValue));
            }

            public IEnumerable<MediaDatum> Search(string aValue)
            {
                return Tracks.Where(t => new[] { kTags.Audio.Title, kTags.Audio.Artist, kTags.Audio.AlbumTitle, kTags.Audio.Composer }.Any(tag => Contains(t, tag, aValue)));
            }
        }

        private class Endpoint : IProxyMediaEndpoint
        {
            private readonly StandInMediaServer iServer;

            public Endpoint(StandInMediaServer aServer)
            {
                iServer = aServer;
            }

            public string Id { get { return iServer.Udn; } }
            public string Name { get { return iServer.Name; } }
            public string ManufacturerName { get { return "Stand-in"; } }
            public IEnumerable<string> Attributes { get { return iServer.Attributes; } }

            public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
            {
                iServer.iThread.Schedule(() => aCallback(new Session(iServer)));
            }

            public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
            {
                iServer.iThread.Schedule(() => aCallback(Enumerable.Empty<string>()));
            }

            public void Dispose()
            {
            }
        }

        private class Session : IMediaEndpointSession
        {
            private readonly StandInMediaServer iServer;
            private Action<Exception> iError;
            private bool iDisposed;

            public Session(StandInMediaServer aServer)
            {
                iServer = aServer;
                Snapshot = new ListSnapshot(aServer.iThread, Enumerable.Empty<IMediaDatum>());
            }

            public IWatchableSnapshot<IMediaDatum> Snapshot { get; private set; }

            public Action<Exception> Error { set { iError = value; } }

            private void Query(Func<IEnumerable<IMediaDatum>> aQuery, Action aCallback)
            {
                iServer.iThread.Schedule(() =>
                {
                    if (iDisposed)
                    {
                        return;
                    }
                    try
                    {
                        Snapshot = new ListSnapshot(iServer.iThread, aQuery());
                    }
                    catch (Exception e)
                    {
                        iError?.Invoke(e);
                        return;
                    }
                    aCallback();
                });
            }

            public void Browse(IMediaDatum aDatum, Action aCallback) { Query(() => iServer.iCatalogue.Browse(aDatum), aCallback); }
            public void List(ITag aTag, Action aCallback) { Query(() => iServer.iCatalogue.Of(aTag), aCallback); }
            public void Link(ITag aTag, string aValue, Action aCallback) { Query(() => iServer.iCatalogue.Link(aTag, aValue), aCallback); }
            public void Match(ITag aTag, string aValue, Action aCallback) { Query(() => iServer.iCatalogue.Match(aTag, aValue), aCallback); }
            public void Search(string aValue, Action aCallback) { Query(() => iServer.iCatalogue.Search(aValue), aCallback); }

            public void Dispose()
            {
                iDisposed = true;
            }
        }

        private class ListSnapshot : IWatchableSnapshot<IMediaDatum>
        {
            private readonly IWatchableThread iThread;
            private readonly List<IMediaDatum> iItems;

            public ListSnapshot(IWatchableThread aThread, IEnumerable<IMediaDatum> aItems)
            {
                iThread = aThread;
                iItems = aItems.ToList();
            }

            public uint Total { get { return (uint)iItems.Count; } }

            public IEnumerable<uint> Alpha { get { return null; } }

            public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<IMediaDatum>> aCallback)
            {
                iThread.Schedule(() =>
                {
                    if (!aCancellationToken.IsCancellationRequested)
                    {
                        aCallback(new WatchableFragment<IMediaDatum>(aIndex, iItems.Skip((int)aIndex).Take((int)aCount)));
                    }
                });
            }
        }
    }
}
