using System;
using System.Linq;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    public class NewsAndLinksTests
    {
        // A31: once the start-up delay has passed, the feed's campaign for this platform is the main
        // screen's news item and holds back the app update notice; showing it acknowledges it and
        // opens its page, and the update notice comes back.
        [Fact]
        public void TheCurrentNewsItemIsShownAndAcknowledged()
        {
            using (var run = new AppRun())
            {
                var main = run.Shown<KazooViewModel>();
                run.Mock("autoupdate available true Kazoo 4.2.0");
                run.Until(() => main.UpdateAvailable, "update notice");

                run.Until(() => main.NewsItemAvailable, "news item", 40000);
                Assert.False(run.On(() => main.UpdateAvailable));
                Assert.Equal("Tip: long-press a room to group it with others", run.On(() => main.NewsItem.LocalisedMessage));

                run.On(() => main.CommandShowNewsItem.Execute(null));
                var news = run.Shown<NewsItemViewModel>();
                Assert.StartsWith("https://www.vendor.example/news/grouping-tips?dontcache=", run.On(() => news.Url));
                run.Until(() => !main.NewsItemAvailable && main.UpdateAvailable, "acknowledged");
                run.On(() => news.CommandAcknowledgeAndClose.Execute(null));
                run.Until(() => !run.Host.Presenter.Shown.Contains(news), "news page closed");
            }
        }

        // A35: a link names a room, a media server, a tile and a view; the app opens each.
        [Fact]
        public void ALinkOpensItsRoomServerTileAndView()
        {
            using (var run = new AppRun())
            {
                var main = run.Shown<KazooViewModel>();
                run.Mock("network add player p1 Kitchen \"Kitchen DS\"\nnetwork add player p2 Lounge \"Lounge DS\"\nnetwork add server s1 Music\nnetwork add server s2 Archive\nwait");
                run.Until(() => run.Model.Room.Value.Room != null && run.Model.Media.MusicEndpoint.Value.Endpoint != null
                                && main.Tiles.Any(t => t.Tile.SettingsId == "Radio"), "room, server and tiles");
                run.On(() => main.CommandSet.Execute(main.Tiles.First(t => t.Tile.SettingsId == "Radio")));
                // The main screen's footer.
                run.On(() => run.Model.NavigationController.ShowViewModel<NowPlayingFooterViewModel>());
                run.Shown<NowPlayingFooterViewModel>();
                var room = run.On(() => run.Model.Room.Value.Room.Name) == "Kitchen" ? "Lounge" : "Kitchen";
                var server = run.On(() => run.Model.Media.MusicEndpoint.Value.Endpoint.Id) == "s1" ? "s2" : "s1";

                run.On(() => main.CommandLaunchUri.Execute(new Uri("kazoo://open?room=" + room + "&server=" + server + "&select=music&view=fullscreenheaderinfo")));

                run.Until(() => run.Model.Room.Value.Room.Name == room && run.Model.Media.MusicEndpoint.Value.Endpoint.Id == server
                                && run.Model.Tiles.SelectedTile.Value.Value?.SettingsId == "My Music", "room, server and tile opened");
                run.Shown<NowPlayingFullscreenViewModel>();
            }
        }
    }
}
