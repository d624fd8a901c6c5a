/*
 * Exercises the firmware and app update flows end to end. Player builds mock script lines for a
 * player that offers an update, and Firmware reads a device's current firmware version from the
 * app's Redux store. Each test drives the app through run.Mock and run.On, then polls with
 * run.Until until the app reaches the expected state. The update tests give run.Until a larger
 * third argument, which allows time for a player to restart.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.Common.Configuration.DeviceUpdates.Store;
using Internet;
using Kazoo.Core;
using Kazoo.Core.Configuration.DeviceUpdates.ViewModels;
using Kazoo.Core.Redux;
using MvvmCross.Platform;
using Redux;
using Xunit;

namespace AppTests.App
{
    public class UpdatesTests
    {
        /// <summary>
        /// {0} is the player's first id and {1} its room. Each block ends in a newline, so several
        /// players can be concatenated before a final "wait".
        /// </summary>
        private const string kUpdatable = "network add player {0} {1} \"{1} DS\"\nnetwork {0} attributes Info Time Volume Volkano Update ConfigApp\nnetwork {0} update 4.90.2\n";

        private static string Player(string aUdn, string aRoom)
        {
            return string.Format(kUpdatable, aUdn, aRoom);
        }

        private static string Firmware(string aMac)
        {
            var devices = Mvx.Resolve<IStore<AppState>>().GetState().DeviceUpdates.Devices;
            // Returns null while the key is absent or the device is unavailable, so a player that
            // is restarting never matches the new version too early. The tests pass the first
            // argument they gave Player as the key.
            return devices.TryGetValue(aMac, out DeviceState device) && device.IsAvailable ? device.ProductInformation.CurrentFirmwareVersion : null;
        }

        // A27: the players with an update are listed; one is updated through the store, then Update
        // All updates the other; each restarts on the new firmware and leaves the list.
        [Fact]
        public void PlayersWithAnUpdateAreListedAndUpdatedOneOrAll()
        {
            using (var run = new AppRun())
            {
                run.Mock(Player("p1", "Kitchen") + Player("p2", "Lounge") + "wait");
                var updates = SupportTests.SettingsTab<DeviceUpdateViewModel>(run);
                run.Until(() => updates.DeviceList.Select(d => d.RoomName + ":" + d.NewFirmwareVersion + ":" + d.ViewModelState).SequenceEqual(
                    new[] { "Kitchen:4.90.2:UpdateAvailable", "Lounge:4.90.2:UpdateAvailable" }) && updates.CommandUpdateAll.CanExecute(null), "both listed");
                Assert.Equal("1.0.0", run.On(() => Firmware("p1")));

                // Dispatching straight to the store with a one-key list updates only p1, leaving
                // p2 for Update All.
                run.On(() => Mvx.Resolve<IStore<AppState>>().Dispatch(new UpdatableDevicePerformUpdate(new List<string> { "p1" })));
                run.Until(() => Firmware("p1") == "4.90.2", "p1 updated", 30000);
                run.Until(() => updates.DeviceList.Select(d => d.RoomName).SequenceEqual(new[] { "Lounge" }), "Kitchen no longer listed");
                Assert.Equal("1.0.0", run.On(() => Firmware("p2")));

                run.On(() => updates.CommandUpdateAll.Execute(null));
                run.Until(() => Firmware("p2") == "4.90.2", "p2 updated", 30000);
                // Once the list is empty, HasDevicesButNoUpdates must hold and the button must
                // show its plain "Update All" caption.
                run.Until(() => !updates.DeviceList.Any() && updates.HasDevicesButNoUpdates && updates.CommandUpdateAllText == "Update All", "nothing left to update");
            }
        }

        // A34: the players' updates are announced through the platform's notification presenter,
        // and the notice is dismissed once no update is left.
        [Fact]
        public void AvailableUpdatesAreShownThroughThePlatformsPresenterAndDismissedWhenGone()
        {
            using (var run = new AppRun())
            {
                run.Shown<KazooViewModel>();
                // The notification presenter is only observed through the log, so an in-memory
                // appender of 1 << 20 capacity captures its text.
                var log = new ohLog.LogMemoryAppender(1 << 20);
                ((ohLog.Log)run.Log).AddAppender(log);

                run.Mock(Player("p1", "Kitchen") + "wait");
                run.Until(() => log.LogText.Contains("Notification 1146421249: Firmware updates are available for your players"), "notification shown");
                // Only text logged after the notice counts, so the dismissal check cannot match
                // earlier output.
                var shown = log.LogText.Length;
                // Clearing p1's update leaves no player with one, which should dismiss the notice.
                run.Mock("network p1 update none\nwait");
                run.Until(() => log.LogText.Substring(shown).Contains("Notification 1146421249 dismissed"), "notification dismissed");
            }
        }

        // A28: without mocking the app reads its update feed on the Internet stand-in, the main
        // screen offers the newest release at its quality, and applying it downloads the package.
        [Fact]
        public void TheFeedsReleaseIsOfferedAndApplyingItDownloadsThePackage()
        {
            // With mocking off, the update feed and package come from run.Internet.
            using (var run = new AppRun(aMocking: false))
            {
                var main = run.Shown<KazooViewModel>();
                run.Until(() => main.UpdateAvailable, "update offered");
                run.On(() => main.CommandShowUpdate.Execute(null));
                var update = run.Shown<ShowUpdateViewModel>();
                Assert.Equal("4.17.3", run.On(() => update.Version));
                Assert.Contains("Playlist editing keeps your place in long lists", run.On(() => update.Notes));

                run.On(() => update.CommandUpdate.Execute(null));
                run.Until(() => update.UpdateStatus == UpdateStatus.Shutdown, "update applied");
                Assert.Equal(100u, update.Progress);
                // Exactly one download shows that applying the update fetched the package once.
                Assert.Equal(1, run.Internet.Service<AppUpdates>().Downloads("kazoo-4.17.3.apk"));
                Assert.True(File.Exists(Path.Combine(run.DataFolder, "Updates", "kazoo-4.17.3.apk")));
            }
        }
    }
}
