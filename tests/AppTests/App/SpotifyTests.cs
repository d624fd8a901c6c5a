using System;
using System.Collections.Generic;
using System.Linq;
using Kazoo.Core;
using MvvmCross.Platform;
using Xunit;

namespace AppTests.App
{
    public class SpotifyTests
    {
        /// <summary>
        /// The platform's app-store handler, with what it was asked noted.
        /// </summary>
        private class Noted : IModelAppStoreHandler
        {
            private readonly IModelAppStoreHandler iPlatform;
            public readonly List<string> Asked = new List<string>();

            public Noted(IModelAppStoreHandler aPlatform)
            {
                iPlatform = aPlatform;
            }

            public bool CanQueryAppInstallationState => iPlatform.CanQueryAppInstallationState;
            public bool IsAppInstalled(EStoreApp aApp) => iPlatform.IsAppInstalled(aApp);
            public void OpenStoreApp(EStoreApp aApp) { Asked.Add("app " + aApp); iPlatform.OpenStoreApp(aApp); }
            public void OpenStoreInstallerPage(EStoreApp aApp) { Asked.Add("store " + aApp); iPlatform.OpenStoreInstallerPage(aApp); }
            public void OpenWebLink(string aUrl) { Asked.Add("web " + aUrl); iPlatform.OpenWebLink(aUrl); }
        }

        // A25: a room with a Spotify source gets the Spotify tile; choosing it plays that source
        // and shows the prompt, whose buttons go to the store page (the app is not installed) and
        // the help page; the app not being installed, the next choice prompts again.
        [Fact]
        public void TheSpotifyTilePlaysItsSourceAndThePromptOpensTheStoreAndHelp()
        {
            using (var run = new AppRun())
            {
                var store = new Noted(Mvx.Resolve<IModelAppStoreHandler>());
                Mvx.RegisterSingleton<IModelAppStoreHandler>(store);
                var main = BrowseTests.Screen<KazooViewModel>(run);
                run.Mock("network add player p1 Kitchen Kazoo\nwait\nnetwork p1 sources Playlist:Playlist Radio:Radio Spotify:Spotify\nwait");
                Func<SpotifyTile> tile = () => main.Tiles.Select(t => t.Tile).OfType<SpotifyTile>().SingleOrDefault();
                run.Until(() => tile() != null, "Spotify tile");
                Assert.False(run.On(() => tile().Playing));

                run.On(() => main.CommandSet.Execute(main.Tiles.Single(t => t.Tile is SpotifyTile)));
                var prompt = run.Shown<SpotifyViewModel>();
                // the tile is made again for the source now playing
                run.Until(() => tile() != null && tile().Playing, "Spotify playing");
                run.On(() => prompt.CommandOpenSpotifyApp.Execute(null));
                run.Until(() => !run.Host.Presenter.Shown.Contains(prompt), "prompt closed");

                run.On(() => main.CommandSet.Execute(main.Tiles.Single(t => t.Tile is SpotifyTile)));
                var again = run.Shown<SpotifyViewModel>(p => p != prompt);
                run.On(() => again.CommandOpenSpotifyHelpPage.Execute(null));
                run.Until(() => !run.Host.Presenter.Shown.Contains(again), "prompt closed");
                Assert.Equal(new[] { "store Spotify", "web https://spotify.com/connect" }, store.Asked);
            }
        }
    }
}
