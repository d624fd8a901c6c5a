/*
 * Tests UpdatableDeviceWatcher with a scripted player at version 1.0.0 that offers 1.1.0. Each
 * test expects UpdateDevice to succeed and to leave the player in main mode at 1.1.0 with no
 * further update. Offered adds the player plus extra script lines and waits until the watcher
 * lists it with an update available. UpdatedTo then waits for the player to return at the new
 * version. The variations cover a plain player, one that needs fallback first, and one with a v1
 * updater.
 */
using System;
using System.Linq;
using CyreTro.Os.App;
using teldaBex.DeviceUpdates;
using teldaBex.DeviceUpdates.Components;
using Xunit;

namespace AppTests.Players
{
    /// <summary>
    /// Player firmware updates (A27) through UpdatableDeviceWatcher over TopologyVolkano.
    /// </summary>
    public class DeviceUpdateTests
    {
        private static IUpdatableDevice Offered(VolkanoNetwork aNet, UpdatableDeviceWatcher aWatcher, string aScript)
        {
            // Each extra line in aScript must end with a newline so that the final "wait" stays a
            // command of its own.
            aNet.Net.Run(VolkanoNetwork.kPlayer + "network kitchen update 1.1.0 2026-03-01\n" + aScript + "wait");
            IUpdatableDevice device = null;
            aNet.Net.Until(() => (device = aWatcher.Devices.Values.SingleOrDefault()) != null && device.UpdateCheckStatus.Value == EUpdateCheckStatus.UpdateAvailable);
            return device;
        }

        private static void UpdatedTo(VolkanoNetwork aNet, IUpdatableDevice aDevice, string aVersion)
        {
            // Waits until the device is available at the given version, then checks that it is in
            // main mode with no updates.
            aNet.Net.Until(() => aDevice.IsDeviceAvailable.Value && aDevice.ProductInformation.Value.SoftwareVersion == aVersion);
            Assert.True(aNet.Net.Read(() => aDevice.IsInMain && aDevice.UpdateCheckStatus.Value == EUpdateCheckStatus.NoUpdates));
        }

        [Fact]
        public void APlayerWithAnUpdateIsListedAndUpdatingBringsItToTheNewVersion()
        {
            using (var net = new VolkanoNetwork())
            {
                var watcher = new UpdatableDeviceWatcher(net.Net.Log, net.Net.Thread, net.Topology);
                var device = Offered(net, watcher, string.Empty);
                // The offered version and release date come from the update line in the script.
                Assert.Equal("1.1.0", net.Net.Read(() => device.UpdateInformation.Value.NewFirmwareVersion));
                Assert.Equal(new DateTime(2026, 3, 1), net.Net.Read(() => device.UpdateInformation.Value.ReleaseDate));
                Assert.Equal("1.0.0", net.Net.Read(() => device.ProductInformation.Value.SoftwareVersion));
                Assert.True(net.Net.Read(() => device.SupportsUpdating.Value));

                Assert.Equal(EUpdateStatus.Success, net.Await(device.UpdateDevice));

                UpdatedTo(net, device, "1.1.0");
                // The watcher keeps the same device object across the update.
                Assert.Same(device, net.Net.Read(() => watcher.Devices.Values.Single()));
                net.Net.Do(watcher.Dispose);
            }
        }

        [Fact]
        public void APlayerThatAnswers803IsBootedIntoTheOtherModeAndTheUpdateRetried()
        {
            using (var net = new VolkanoNetwork())
            {
                var watcher = new UpdatableDeviceWatcher(net.Net.Log, net.Net.Thread, net.Topology);
                // The extra line makes the player require fallback before it takes the update.
                var device = Offered(net, watcher, "network kitchen needs fallback\n");
                var inFallback = false;
                // The watcher sets inFallback if any device ever reports IsFallback, and the "|="
                // keeps it true once set.
                var modes = net.Net.Read(() => net.Topology.Devices.CreateWatcher(d => inFallback |= d.Any(v => v.IsFallback)));

                Assert.Equal(EUpdateStatus.Success, net.Await(device.UpdateDevice));

                // Shows that the player passed through fallback during the update.
                Assert.True(inFallback);
                UpdatedTo(net, device, "1.1.0");
                net.Net.Do(modes.Dispose);
                net.Net.Do(watcher.Dispose);
            }
        }

        [Fact]
        public void AV1UpdaterGivesTheOutcomeThroughItsExecutorStatus()
        {
            using (var net = new VolkanoNetwork())
            {
                var watcher = new UpdatableDeviceWatcher(net.Net.Log, net.Net.Thread, net.Topology);
                // The extra line gives the player a v1 updater.
                var device = Offered(net, watcher, "network kitchen updater v1\n");

                Assert.Equal(EUpdateStatus.Success, net.Await(device.UpdateDevice));

                UpdatedTo(net, device, "1.1.0");
                net.Net.Do(watcher.Dispose);
            }
        }
    }
}
