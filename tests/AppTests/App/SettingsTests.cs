/*
 * Opens settings from the main screen of a run that has one player and one media server. It then
 * checks that each tab's properties reach the app's settings model or change its tiles. Tab picks
 * a tab by its title and casts it to the expected view model type.
 */
using System.Linq;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    public class SettingsTests
    {
        private static T Tab<T>(AppRun aRun, SettingsTabbedViewModel aSettings, string aTitle) where T : SettingsTabViewModel
        {
            // Single throws on a missing or repeated title, and the cast throws if the tab is of
            // another type, so a renamed or retyped tab fails here.
            return (T)aRun.On(() => aSettings.Tabs.Single(t => t.Title == aTitle));
        }

        // A26: the settings screen's tabs: the app tab and the privacy tab change the app's settings,
        // the media servers tab takes a server off My Music (its tile goes), the services tab offers
        // the cloud account's sign-in.
        [Fact]
        public void SettingsTabsChangeTheAppsSettingsAndTheMediaServersOfMyMusic()
        {
            using (var run = new AppRun())
            {
                var main = run.Shown<KazooViewModel>();
                run.On(() => main.Resume());
                run.Mock("network add player p1 Lounge Player\nnetwork add server s1 Music\nwait");
                // The tile is waited for, so that its later absence can only follow from
                // deselecting the server.
                run.Until(() => main.Tiles.Any(t => t.Tile is MyMusicTile), "My Music tile");
                run.On(() => main.CommandSettings.Execute(null));
                var settings = run.Shown<SettingsTabbedViewModel>();
                run.Until(() => settings.Tabs.Select(t => t.Title).SequenceEqual(new[] { "App Settings", "Media Servers", "Firmware Updates", "Privacy", "Services" }), "tabs");

                var app = Tab<SettingsAppTabViewModel>(run, settings, "App Settings");
                run.On(() =>
                {
                    // Flipping whichever view is current makes this a change from either starting
                    // state, so the assertion sees the setter write through to the settings.
                    app.BrowseView = app.BrowseView == EBrowseView.Grid ? EBrowseView.List : EBrowseView.Grid;
                    app.VerboseLogging = true;
                });
                Assert.Equal(run.On(() => app.BrowseView), run.On(() => run.Model.Settings.BrowseView));
                Assert.True(run.On(() => run.Model.Settings.VerboseLogging));

                var privacy = Tab<SettingsPrivacyTabViewModel>(run, settings, "Privacy");
                run.On(() => privacy.SendCrashReports = false);
                Assert.False(run.On(() => run.Model.Settings.SendCrashReports));

                var servers = Tab<SettingsMediaEndpointsTabViewModel>(run, settings, "Media Servers");
                run.Until(() => servers.MediaEndpoints.Any(s => s.Name == "Music" && s.Available && s.Selected), "Music listed");
                // Deselecting the only server is expected to remove the My Music tile.
                run.On(() => servers.MediaEndpoints.Single(s => s.Name == "Music").Selected = false);
                run.Until(() => !main.Tiles.Any(t => t.Tile is MyMusicTile), "My Music tile gone");

                var services = Tab<SettingsLinnLabsTabViewModel>(run, settings, "Services");
                // Not signed in, the tab is expected to offer a non-empty sign-in address.
                run.Until(() => !services.IsLoggedIn && !string.IsNullOrEmpty(services.LoginUrl), "cloud sign-in offered");
            }
        }
    }
}
