/*
 * Drives the TIDAL media endpoint end to end against the test's InternetServer. CreateEndpoint
 * gets an access token from the server, builds the REST API and the endpoint factory, and turns
 * the factory's callback-style Create into an awaited endpoint. Each test then opens a session on
 * the WatchableThread and runs List, Browse and Match through session.Query. It checks titles or
 * tag values read from the returned snapshots. One TagManager is handed to the factory and is also
 * used for every tag lookup in the assertions. Sessions are disposed on the thread, and Dispose
 * then stops the thread before the server.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppTests.Tidal;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Tidal;
using CyreTro.Tidal.MediaEndpoint;
using Internet;
using StreamingService.OAuth;
using Xunit;

namespace AppTests.TidalMediaEndpoint
{
    /// <summary>
    /// TIDAL as the app joins it: the endpoint factory logs in with the access token of the
    /// player's OAuth credentials, and the endpoint's sessions browse the service.
    /// </summary>
    public class TidalMediaEndpointTests : IDisposable
    {
        /// <summary>
        /// Serves the HTTP the REST API reaches through TidalClientTests.Http. It also issues the
        /// token that CreateEndpoint hands to PlayerToken.
        /// </summary>
        private readonly InternetServer iServer = new InternetServer();
        /// <summary>
        /// Sessions are created, queried and disposed against this thread. Its exception callback
        /// does nothing.
        /// </summary>
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly TagManager iTagManager = new TagManager();

        public void Dispose()
        {
            // The thread is disposed before the server.
            iThread.Dispose();
            iServer.Dispose();
        }

        /// <summary>
        /// Stands in for the player's OAuth credentials for TIDAL, holding a signed-in user's token.
        /// </summary>
        private sealed class PlayerToken : IOAuthCredentialsSubscription
        {
            private readonly string iAccessToken;

            public PlayerToken(string aAccessToken)
            {
                iAccessToken = aAccessToken;
            }

            /// <summary>
            /// Only GetAccessToken carries data. Credentials is null and Clear and
            /// SetLongLivedToken complete at once, so the authenticator can only read the fixed
            /// token given to the constructor.
            /// </summary>
            public ECredentialsType Type => ECredentialsType.eOAuth;
            public IWatchable<ICredentials> Credentials => null;
            public Task Clear() => Task.CompletedTask;
            public Task SetLongLivedToken(string tokenId, string refreshToken) => Task.CompletedTask;
            public Task<string> GetAccessToken(CancellationToken cancellationToken) => Task.FromResult(iAccessToken);
            public void Dispose() { }
        }

        /// <summary>
        /// Fixed texts the endpoint uses for tab and list names. The assertions depend on them:
        /// "What's New", "Rising", "Genres", "Moods" and "My TIDAL" name the tabs, and "Albums" and
        /// "Artists" title a genre's kinds.
        /// </summary>
        private sealed class Texts : ILocalisation
        {
            public string ArtistTab => "Artists"; public string AlbumTab => "Albums"; public string PlaylistTab => "Moods"; public string TrackTab => "Tracks";
            public string FavouriteArtists => "My Artists"; public string FavouriteAlbums => "My Albums"; public string FavouritePlaylists => "My Playlists";
            public string FavouriteTracks => "My Tracks"; public string UserPlaylists => "Playlists I made"; public string NewAlbums => "New Albums";
            public string NewPlaylists => "New Playlists"; public string NewTracks => "New Tracks"; public string RecommendedAlbums => "Recommended Albums";
            public string RecommendedPlaylists => "Recommended Playlists"; public string RecommendedTracks => "Recommended Tracks"; public string TopAlbums => "Top Albums";
            public string TopTracks => "Top Tracks"; public string ExclusivePlaylists => "Exclusive Playlists"; public string WhatsNewTab => "What's New";
            public string TidalRisingTab => "Rising"; public string GenreTab => "Genres"; public string LocalAlbums => "Local Albums";
            public string LocalPlaylists => "Local Playlists"; public string LocalTracks => "Local Tracks"; public string MyTidalTab => "My TIDAL";
        }

        /// <summary>
        /// Builds an endpoint the way the service does once a token exists, and waits for it. It
        /// fails with a TimeoutException if neither callback fires within 10 seconds.
        /// </summary>
        private async Task<IProxyMediaEndpoint> CreateEndpoint()
        {
            // As the TIDAL service builds it once the player holds a token.
            var token = await TidalClientTests.Token(iServer);
            var options = new TidalSessionOptions(ETidalApi.V1, Guid.NewGuid().ToString(), "token");
            var api = new RestApi(options.BaseUri, new ohLog.Log(), "TIDAL", TidalClientTests.Http(iServer));
            // The locale callback ignores its argument, so every locale gets the same Texts.
            var factory = new TidalMediaEndpointFactory(new TidalOAuthAuthenticator(api, new PlayerToken(token.AccessToken)), iTagManager, iThread, aLocale => new Texts(), new ohLog.Log(), api, options);
            var created = new TaskCompletionSource<IProxyMediaEndpoint>();
            // Create reports its outcome through callbacks. TrySetResult and TrySetException keep
            // the first outcome, and a second call does not throw.
            factory.Create(CancellationToken.None, e => created.TrySetResult(e), e => created.TrySetException(e));
            return await created.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Uses the first tag present, in this order: container title, audio title, artist,
        /// playlist title. An artist entry with no title tags yields its artist name. A datum with
        /// none of the four throws NullReferenceException on .Value.
        /// </summary>
        private string Title(IMediaDatum aDatum)
        {
            return (aDatum[iTagManager.Container.Title] ?? aDatum[iTagManager.Audio.Title] ?? aDatum[iTagManager.Audio.Artist] ?? aDatum[iTagManager.Playlist.Title]).Value;
        }

        private string[] Titles(IWatchableSnapshot<IMediaDatum> aSnapshot)
        {
            // Reads the whole snapshot, from 0 to Total, and maps each datum through Title.
            return aSnapshot.Read(0, aSnapshot.Total).Select(Title).ToArray();
        }

        [Fact]
        public async Task SessionListsATabBrowsesIntoItAndReadsAFragment()
        {
            using (var endpoint = await CreateEndpoint())
            {
                string[] tabs = null;
                // tabs is read straight after this call, so the assertion needs the callback to
                // have run by then. Otherwise tabs is still null.
                endpoint.FetchTabs(t => tabs = t.ToArray(), new[] { "en" });
                // Each tab is "name,tagId". The name comes from Texts and the id from the matching
                // TagManager tag.
                Assert.Equal(new[] { "What's New," + iTagManager.Browse.Featured.Id, "Rising," + iTagManager.Browse.Rising.Id, "Genres," + iTagManager.Audio.Genre.Id,
                    "Moods," + iTagManager.Playlist.Playlist.Id, "My TIDAL," + iTagManager.Browse.Favourites.Id }, tabs);

                var session = endpoint.Session(iThread);
                var featured = session.Query(iThread, c => session.List(iTagManager.Browse.Featured, c));
                Assert.Equal(new[] { "New Albums", "New Playlists", "New Tracks", "Staff Picks" }, Titles(featured));

                // Browses the first featured entry, "New Albums". Read(1, 1) then takes the album
                // at index 1, the second one.
                var albums = session.Query(iThread, c => session.Browse(featured.Read(0, 1)[0], c));
                var album = albums.Read(1, 1).Single();
                Assert.Equal("Velvet Hours Juno Vale 2022 https://resources.tidal.com/images/c0de/7102/320x320.jpg",
                    string.Join(" ", new[] { iTagManager.Audio.Title, iTagManager.Audio.Artist, iTagManager.Audio.Year, iTagManager.Audio.Artwork }.Select(t => album[t].Value)));

                // Reads the album's first two tracks and joins each track number, title and play
                // URI for comparison.
                var tracks = session.Query(iThread, c => session.Browse(album, c)).Read(0, 2);
                Assert.Equal(new[] { "1 Midnight Tide tidal://track?version=1&trackId=71021", "2 Golden tidal://track?version=1&trackId=71022" },
                    tracks.Select(t => t[iTagManager.Audio.Track].Value + " " + Title(t) + " " + t[iTagManager.Audio.Uri].Value));
                // The session is disposed on the thread it was created for.
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public async Task GenresLeadToTheirKindsAndArtistsToAlbumsNewestFirst()
        {
            using (var endpoint = await CreateEndpoint())
            {
                var session = endpoint.Session(iThread);
                // Index 1 of the genre list, held as electronic.
                var electronic = session.Query(iThread, c => session.List(iTagManager.Audio.Genre, c)).Read(1, 1).Single();
                var kinds = session.Query(iThread, c => session.Browse(electronic, c));
                Assert.Equal(new[] { "Albums", "Artists" }, Titles(kinds));

                // Index 1 of the kinds is "Artists". The first artist is browsed next, and the
                // expected album order follows the test's name, newest first.
                var artists = session.Query(iThread, c => session.Browse(kinds.Read(1, 1).Single(), c));
                var albums = session.Query(iThread, c => session.Browse(artists.Read(0, 1).Single(), c));
                Assert.Equal(new[] { "Drift Remixed", "Tidelines" }, Titles(albums));

                // Match on the album tag with "harbour" and take the first hit. Browsing it yields
                // tracks from two discs, shown as "disc.track title".
                var found = session.Query(iThread, c => session.Match(iTagManager.Audio.Album, "harbour", c)).Read(0, 1).Single();
                var disc = session.Query(iThread, c => session.Browse(found, c));
                Assert.Equal(new[] { "1.1 Quayside Swing", "2.1 Lighthouse Blues" }, disc.Read(0, 2).Select(t => t[iTagManager.Audio.Disc].Value + "." + t[iTagManager.Audio.Track].Value + " " + Title(t)));
                iThread.Execute(session.Dispose);
            }
        }

        [Fact]
        public async Task FavouriteIsToggledAndSeenOnTheNextRead()
        {
            using (var endpoint = await CreateEndpoint())
            {
                // FavouritesManager is not on IProxyMediaEndpoint, so the endpoint is cast to its
                // concrete type.
                var favourites = ((CyreTro.Tidal.MediaEndpoint.TidalMediaEndpoint)endpoint).FavouritesManager;
                var session = endpoint.Session(iThread);
                // The first entry under the favourites tab. At first it holds only "Tidelines".
                var myAlbums = session.Query(iThread, c => session.List(iTagManager.Browse.Favourites, c)).Read(0, 1).Single();
                Assert.Equal(new[] { "Tidelines" }, Titles(session.Query(iThread, c => session.Browse(myAlbums, c))));

                var found = session.Query(iThread, c => session.Match(iTagManager.Audio.Album, "harbour", c)).Read(0, 1).Single();
                // Polls until album favourites are loaded and non-empty, so the IsFavourited check
                // below runs against loaded data. .Result blocks inside each poll.
                await Until(() => favourites.GetFavourites(iTagManager.Audio.Album).Result.Any());
                Assert.True(favourites.CanFavourite(found));
                Assert.False(favourites.IsFavourited(found));
                Assert.True(await favourites.SetFavourited(found, true));
                await Until(() => favourites.IsFavourited(found));

                // The added album appears after the existing one. Removing it below restores the
                // single-entry list.
                Assert.Equal(new[] { "Tidelines", "Harbour Nights" }, Titles(session.Query(iThread, c => session.Browse(myAlbums, c))));
                Assert.True(await favourites.SetFavourited(found, false));
                await Until(() => !favourites.IsFavourited(found));
                Assert.Equal(new[] { "Tidelines" }, Titles(session.Query(iThread, c => session.Browse(myAlbums, c))));
                iThread.Execute(session.Dispose);
            }
        }

        /// <summary>
        /// Polls every 20 ms. Once 10 seconds have passed with the condition still false, the
        /// Assert fails the test with "timed out".
        /// </summary>
        private static async Task Until(Func<bool> aCondition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!aCondition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                await Task.Delay(20);
            }
        }
    }
}
