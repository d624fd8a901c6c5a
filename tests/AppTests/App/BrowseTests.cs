using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Playlists;
using Kazoo.Core.ViewModels.Types;
using Xunit;

namespace AppTests.App
{
    /// <summary>
    /// My Music, search, playing from browsing, item information, favourites: a stand-in player and
    /// media server added by script (or a streaming service signed in to), browsed through the
    /// screens' view models.
    /// </summary>
    public class BrowseTests
    {
        internal const string kPlayerAndServer = "network add player p1 Kitchen Kazoo\nnetwork add server s1 Music\nwait";

        /// <summary>
        /// The items of a list screen once its snapshot's pages have arrived.
        /// </summary>
        internal static List<IMediaDatum> Items(AppRun aRun, ISnapshotViewModel<IMediaDatum> aViewModel, int aCount)
        {
            List<IMediaDatum> items = null;
            aRun.Until(() =>
            {
                items = aViewModel.Snapshot?.ToList();
                // an item not read yet stands as the unavailable item until its page comes
                return items != null && (items.Count != aCount || !items.Any(i => i is UnavailableMediaDatum));
            }, "items of " + aViewModel.GetType().Name);
            Assert.Equal(aCount, items.Count);
            return items;
        }

        /// <summary>
        /// All the items of a list screen, as many as its snapshot holds once it has one.
        /// </summary>
        internal static List<IMediaDatum> Items(AppRun aRun, ISnapshotViewModel<IMediaDatum> aViewModel)
        {
            aRun.Until(() => aViewModel.Snapshot != null, aViewModel.GetType().Name + " listed");
            return Items(aRun, aViewModel, aRun.On(() => aViewModel.Snapshot.Count));
        }

        /// <summary>
        /// The latest T shown, once its view is up (the view resumes its view model).
        /// </summary>
        internal static T Screen<T>(AppRun aRun, Func<T, bool> aWhere = null) where T : SuspendableMvxViewModel
        {
            var viewModel = aRun.Shown<T>(aWhere);
            aRun.On(() => viewModel.Resume());
            return viewModel;
        }

        /// <summary>
        /// The current room with a stand-in media server chosen, its My Music screen shown with its tabs.
        /// </summary>
        internal static MyMusicTabbedViewModel MyMusic(AppRun aRun)
        {
            var main = Screen<KazooViewModel>(aRun);
            aRun.Mock(kPlayerAndServer);
            aRun.Until(() => main.Tiles.Any(t => t.Tile is MyMusicTile), "My Music tile");
            aRun.On(() => main.CommandSet.Execute(main.Tiles.First(t => t.Tile is MyMusicTile)));
            var music = Screen<MyMusicTabbedViewModel>(aRun);
            aRun.Until(() => music.Tabs.Count() == 4, "My Music tabs");
            return music;
        }

        internal static MyMusicListViewModel Tab(AppRun aRun, MyMusicTabbedViewModel aMusic, string aTitle)
        {
            var tab = aRun.On(() => aMusic.Tabs.OfType<MyMusicListViewModel>().Single(t => t.Title == aTitle));
            aRun.On(() => aMusic.Select(tab));
            return Screen<MyMusicListViewModel>(aRun, t => t == tab);
        }

        internal static IMediaDatum Find(List<IMediaDatum> aItems, string aTitle)
        {
            return aItems.Single(i => i.Any(v => v.Value.Value == aTitle));
        }

        // A13: the server found becomes My Music; its tabs list artists, albums, composers; an
        // artist opens with its biography and image from the artist-info services and its albums,
        // an album its tracks, a composer the albums with their works; another server is chosen.
        [Fact]
        public void MyMusicBrowsesArtistsAlbumsTracksAndComposers()
        {
            using (var run = new AppRun())
            {
                var music = MyMusic(run);
                Assert.Equal(new[] { "Albums", "Artists", "Genres", "Classical" }, run.On(() => music.Tabs.Select(t => ((MyMusicListViewModel)t).Title).ToArray()));

                var artists = Tab(run, music, "Artists");
                var artist = Find(Items(run, artists, 3), "Mira Okafor");
                run.On(() => artists.CommandSet.Execute(artist));
                var page = Screen<MyMusicArtistGridViewModel>(run);
                run.Until(() => page.Description.StartsWith("Mira Okafor is a singer"), "biography");
                Assert.DoesNotContain("<a href", page.Description);
                run.Until(() => page.ImageUri == "https://images.echonest.example/artists/mira-okafor-1.jpg", "artist image");

                var album = Items(run, page, 1).Single();
                Assert.Equal("http://127.0.0.1/s1/artwork/a3.jpg", album[run.Model.TagManager.Audio.Artwork].Value);
                run.On(() => page.CommandSet.Execute(album));
                var tracks = Screen<MyMusicAlbumViewModel>(run);
                Assert.Equal(new[] { "Morning Glass", "Paper Boats", "Stairwell", "Harbour Song" },
                    Items(run, tracks, 4).Select(t => t[run.Model.TagManager.Audio.Title].Value));

                var albums = Tab(run, music, "Albums");
                Items(run, albums, 4);
                var composers = Tab(run, music, "Classical");
                var composer = Find(Items(run, composers, 4), "Jon Vale");
                run.On(() => composers.CommandSet.Execute(composer));
                var works = Screen<MyMusicComposerViewModel>(run);
                Assert.Equal(new[] { "Quiet Rooms", "Four Winds" }, Items(run, works, 2).Select(a => a[run.Model.TagManager.Audio.AlbumTitle].Value));

                // a second server gets its own tile; choosing it makes it My Music
                run.Mock("network add server s2 Vinyl\nwait");
                var main = run.Shown<KazooViewModel>();
                run.Until(() => main.Tiles.Any(t => t.Tile.Id == "s2"), "second server's tile");
                run.On(() => main.CommandSet.Execute(main.Tiles.Single(t => t.Tile.Id == "s2")));
                var vinyl = Screen<MyMusicTabbedViewModel>(run, v => v != music);
                Assert.Equal("s2", vinyl.Parameters.MediaEndpointId);
                Assert.Equal("Vinyl", run.On(() => run.Model.Settings.SelectedMediaServer.Name));
            }
        }

        // A13: a server without the List attribute opens at its root in the list screens (the browse
        // view set to list); an artist opens in the artist list screen with its albums.
        [Fact]
        public void AServerWithoutListIsBrowsedInTheListScreens()
        {
            using (var run = new AppRun())
            {
                var main = Screen<KazooViewModel>(run);
                run.On(() => run.Model.Settings.BrowseView = EBrowseView.List);
                run.Mock("network add player p1 Kitchen Kazoo\nnetwork add server s1 Music Browse Search\nwait");
                run.Until(() => main.Tiles.Any(t => t.Tile is MyMusicTile), "My Music tile");
                run.On(() => main.CommandSet.Execute(main.Tiles.First(t => t.Tile is MyMusicTile)));
                var root = Screen<MyMusicTrackViewModel>(run);
                var mira = Find(Items(run, root, 3), "Mira Okafor");
                run.On(() => root.CommandSet.Execute(mira));
                var artist = Screen<MyMusicArtistListViewModel>(run);
                Assert.Equal("Mira Okafor", Items(run, artist, 1).Single()[run.Model.TagManager.Audio.Artist].Value);
            }
        }

        // A13: a server off the network, unticked in the media servers settings, leaves My Music's
        // servers and the saved setting; ticked while away, it shows unticked again.
        [Fact]
        public void AnAbsentServerUntickedLeavesTheSavedServers()
        {
            using (var run = new AppRun())
            {
                var main = Screen<KazooViewModel>(run);
                run.Mock("network add player p1 Kitchen Kazoo\nnetwork add server s1 Music\nnetwork add server s2 Vinyl\nwait");
                run.Until(() => main.Tiles.Any(t => t.Tile.Id == "s2"), "Vinyl's tile");
                run.Mock("network remove s2\nwait");
                run.On(() => main.CommandSettings.Execute(null));
                var settings = run.Shown<SettingsTabbedViewModel>();
                var servers = (SettingsMediaEndpointsTabViewModel)run.On(() => settings.Tabs.Single(t => t.Title == "Media Servers"));
                MediaEndpointItem Vinyl() => servers.MediaEndpoints.SingleOrDefault(s => s.Name == "Vinyl");
                run.Until(() => Vinyl()?.Available == false && Vinyl().Selected, "Vinyl listed, away");

                run.On(() => Vinyl().Selected = false);
                Assert.DoesNotContain(run.On(() => run.Model.Settings.SelectedMediaServers), s => s.Id == "s2");
                Assert.DoesNotContain(run.On(() => run.Model.Media.SelectedEndpoints), s => s.Id == "s2");
                run.On(() => Vinyl().Selected = true);
                Assert.False(run.On(() => Vinyl().Selected));
                Assert.DoesNotContain(run.On(() => run.Model.Settings.SelectedMediaServers), s => s.Id == "s2");
            }
        }

        // A14: search on the My Music tile shows a tab for each kind of item found, only those with
        // results; a term that finds nothing shows the no-results page.
        [Fact]
        public void SearchShowsTheSelectedSourcesResultsByTab()
        {
            using (var run = new AppRun())
            {
                MyMusic(run);
                var main = run.Shown<KazooViewModel>();
                run.Until(() => main.SearchAvailable, "search available");
                run.On(() => main.CommandSearch.Execute(null));
                var search = Screen<SearchViewModel>(run);
                run.Shown<NoSearchViewModel>();

                run.On(() => search.Search("harbour"));
                var results = Screen<MyMusicSearchTabbedViewModel>(run);
                run.Until(() => !results.Loading && !run.Model.Search.Searching.Value, "search done");
                Assert.Equal(new[] { "Stations Showing Artists", "Tracks" }, run.On(() => results.Tabs.Select(t => ((MyMusicSearchViewModel)t).Title).ToArray()));
                var artists = Screen<MyMusicSearchViewModel>(run, t => t.Tag == run.Model.TagManager.Audio.Artist);
                Assert.Equal("artist/The Harbour Lights", Items(run, artists, 1).Single().Id);
                var tracks = (MyMusicSearchViewModel)run.On(() => results.Tabs.Last());
                Assert.Equal("track/t9", Items(run, tracks, 1).Single().Id);

                run.On(() => search.Search("nothing like it"));
                Screen<MyMusicSearchTabbedViewModel>(run, t => t != results);
                run.Shown<NoSearchResultsViewModel>();
                run.Until(() => !run.Model.Search.Searching.Value, "search done");
            }
        }

        /// <summary>
        /// The room's play queue as its screen lists it: the tracks' titles, the one playing marked *.
        /// </summary>
        internal static string[] Queue(AppRun aRun, PlaylistViewModel aQueue)
        {
            return aQueue.Snapshot.OfType<PlaylistMediaPresetItem>().Where(i => !(i is PlaylistPresetAlbum))
                .Select(i => i.Metadata[aRun.Model.TagManager.Audio.Title].Value + (i.Playing ? "*" : "")).ToArray();
        }

        // A15: an album played now fills the queue and plays; a track played next goes after the
        // one playing, a track played later to the end.
        [Fact]
        public void PlayNowNextAndLaterFillTheRoomsQueue()
        {
            using (var run = new AppRun())
            {
                var music = MyMusic(run);
                var albums = Tab(run, music, "Albums");
                var items = Items(run, albums, 4);
                run.Until(() => albums.InsertAvailable, "insert available");
                run.On(() => albums.CommandPlayNow.Execute(new List<IMediaDatum> { Find(items, "Quiet Rooms") }));

                run.On(() => albums.CommandSet.Execute(Find(items, "Low Tide")));
                var album = Screen<MyMusicAlbumViewModel>(run);
                var tracks = Items(run, album, 3);
                run.Until(() => album.InsertAvailable, "insert available");
                var main = run.Shown<KazooViewModel>();
                run.On(() => main.CommandPlaylist.Execute(null));
                var queue = Screen<PlaylistViewModel>(run);
                run.Until(() => Queue(run, queue).Length == 4, "album queued");
                run.On(() => album.CommandPlayNext.Execute(new List<IMediaDatum> { Find(tracks, "Salt Air") }));
                run.Until(() => Queue(run, queue).Length == 5, "next queued");
                run.On(() => album.CommandPlayLater.Execute(new List<IMediaDatum> { Find(tracks, "Breakwater") }));
                run.Until(() => Queue(run, queue).Length == 6, "later queued");
                Assert.Equal(new[] { "Morning Glass*", "Salt Air", "Paper Boats", "Stairwell", "Harbour Song", "Breakwater" }, run.On(() => Queue(run, queue)));
            }
        }

        private static string[] Details(AppRun aRun, InformationViewModel aInformation)
        {
            return aRun.On(() => aInformation.TrackDetails.Select(d => d.Key.Name + "=" + d.Value).ToArray());
        }

        // A17: an album's information lists its details; a track's lists its own, the duration
        // in minutes and seconds.
        [Fact]
        public void InformationShowsAnAlbumsAndATracksDetails()
        {
            using (var run = new AppRun())
            {
                var music = MyMusic(run);
                var albums = Tab(run, music, "Albums");
                var album = Find(Items(run, albums, 4), "Quiet Rooms");
                Assert.Contains(EActions.EA_AlbumInformation, run.On(() => albums.AvailableActions(new List<IMediaDatum> { album })));
                run.On(() => albums.ExecuteCommand(EActions.EA_AlbumInformation, new[] { album }));
                var info = Screen<ContainerInformationViewModel>(run);
                Assert.Equal(new[] { "title=Quiet Rooms", "title=Quiet Rooms", "albumtitle=Quiet Rooms", "artist=Mira Okafor", "year=2018", "artwork=http://127.0.0.1/s1/artwork/a3.jpg" }, Details(run, info));

                run.On(() => albums.CommandSet.Execute(album));
                var page = Screen<MyMusicAlbumViewModel>(run);
                var track = Find(Items(run, page, 4), "Stairwell");
                Assert.Contains(EActions.EA_TrackInformation, run.On(() => page.AvailableActions(new List<IMediaDatum> { track })));
                run.On(() => page.ExecuteCommand(EActions.EA_TrackInformation, new[] { track }));
                var trackInfo = Screen<TrackInformationViewModel>(run);
                Assert.Equal(new[] { "title=Stairwell", "albumtitle=Quiet Rooms", "artist=Mira Okafor", "composer=Jon Vale", "track=3", "duration=4:16", "artwork=http://127.0.0.1/s1/artwork/a3.jpg", "uri=http://127.0.0.1/s1/music/t8.flac" }, Details(run, trackInfo));
            }
        }

        /// <summary>
        /// The ids of the service's favourite albums, as My TIDAL lists them.
        /// </summary>
        private static string[] FavouriteAlbums(AppRun aRun, TidalViewModel aTidal)
        {
            var myTidal = aRun.On(() => aTidal.Tabs.OfType<MyMusicListViewModel>().Single(t => t.Title == "My TIDAL"));
            aRun.On(() => aTidal.Select(myTidal));
            Screen<MyMusicListViewModel>(aRun, t => t == myTidal);
            var albums = Items(aRun, myTidal).First();
            var before = aRun.Host.Presenter.Shown.ToList();
            aRun.On(() => myTidal.CommandSet.Execute(albums));
            var list = Screen<MediaEndpointBrowseViewModel>(aRun, v => !before.Contains(v));
            return Items(aRun, list).Select(a => a.Id.Substring(a.Id.LastIndexOf('/') + 1)).ToArray();
        }

        // A18: signed in to TIDAL on the web, an album browsed is favourited and unfavourited
        // through the list's actions; My TIDAL's favourite albums follow.
        [Fact]
        public void AStreamingServiceItemIsFavouritedAndUnfavourited()
        {
            using (var run = new AppRun())
            {
                var main = Screen<KazooViewModel>(run);
                run.Mock("network add player p1 Kitchen Kazoo\nnetwork p1 attributes Info Time Volume Credentials OAuth\nnetwork p1 internet " + run.Internet.BaseUrl + "\nwait");
                run.Until(() => main.Tiles.Any(t => t.Tile.SettingsId == "TIDAL" && ((IBrowsableTile)t.Tile).Enabled.Value), "TIDAL tile");
                run.On(() => main.CommandSet.Execute(main.Tiles.First(t => t.Tile.SettingsId == "TIDAL")));
                var login = Screen<LoginViewModel>(run);
                run.Until(() => login.IsOAuthLogin, "login offered");
                run.On(() => login.CommandLogin.Execute(null));
                var web = Screen<OAuthLoginViewModel>(run);
                var redirect = AppTests.Tidal.TidalClientTests.SignIn(run.Internet, run.On(() => web.LoginUrl), AppTests.Tidal.TidalClientTests.kPassword).Result;
                Assert.True(run.On(() => web.Finish(redirect.Headers.Location)));
                var tidal = Screen<TidalViewModel>(run);
                run.Until(() => tidal.Tabs.Any() && !tidal.Loading, "TIDAL tabs");

                var whatsNew = run.On(() => tidal.Tabs.OfType<MyMusicListViewModel>().First());
                run.On(() => tidal.Select(whatsNew));
                Screen<MyMusicListViewModel>(run, t => t == whatsNew);
                var newAlbums = Items(run, whatsNew).First();
                run.On(() => whatsNew.CommandSet.Execute(newAlbums));
                var albums = Screen<MediaEndpointBrowseViewModel>(run);
                var album = Items(run, albums).First(a => a.Id.Contains("/albumId/7104?"));
                Func<IList<EActions>> actions = () => albums.AvailableActions(new List<IMediaDatum> { album });
                Assert.Contains(EActions.EA_Favourite, run.On(actions));

                run.On(() => albums.ExecuteCommand(EActions.EA_Favourite, new[] { album }));
                run.Until(() => actions().Contains(EActions.EA_UnFavourite), "favourited");
                Assert.Equal(new[] { "7101?type=album", "7104?type=album" }, FavouriteAlbums(run, tidal).OrderBy(a => a));

                run.On(() => albums.ExecuteCommand(EActions.EA_UnFavourite, new[] { album }));
                run.Until(() => actions().Contains(EActions.EA_Favourite), "unfavourited");
                Assert.Equal(new[] { "7101?type=album" }, FavouriteAlbums(run, tidal));
            }
        }
    }
}
