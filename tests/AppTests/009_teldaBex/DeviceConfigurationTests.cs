using System.Linq;
using teldaBex.DeviceConfiguration;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using Xunit;

namespace AppTests.Players
{
    /// <summary>
    /// Player configuration (B3) through ConfigurableDeviceWatcher over TopologyVolkano.
    /// </summary>
    public class DeviceConfigurationTests
    {
        /// <summary>
        /// Assigns device inside the condition, so the value returned is the one that last met it.
        /// It waits for the single listed device to support configuration, to show room Kitchen,
        /// and for every source to be visible with allowed values.
        /// </summary>
        private static IConfigurableDevice Configurable(VolkanoNetwork aNet, ConfigurableDeviceWatcher aWatcher)
        {
            IConfigurableDevice device = null;
            aNet.Net.Until(() => (device = aWatcher.Devices.Values.SingleOrDefault()) != null && device.SupportsConfiguration.Value
                && device.RoomName.CurrentValue.Value == "Kitchen" && device.Sources.Values.All(s => s.Visibility.CurrentValue.Value == 1 && s.Visibility.AllowedValues.Value.Any()));
            return device;
        }

        private static ISourceConfigurationValue Source(IConfigurableDevice aDevice, string aSystemName)
        {
            return aDevice.Sources.Values.Single(s => s.SourceSystemName == aSystemName);
        }

        [Fact]
        public void RenamingTheRoomAndHidingASourceChangeWhatThePlayerShowsAndAServiceIsEnabledById()
        {
            using (var net = new VolkanoNetwork())
            {
                // The script adds the player with three sources and the calmradio service turned
                // off.
                net.Net.Run(VolkanoNetwork.kPlayer + "network kitchen sources Playlist:Playlist Radio:Radio \"Analog (1):Analog\"\nnetwork kitchen service calmradio false\nwait");
                // Of the two ids passed in, only calm-radio shows up as a streaming service on
                // this player.
                var watcher = new ConfigurableDeviceWatcher(net.Net.Log, net.Net.Thread, net.Topology, new[] { "calm-radio", "TIDAL" });
                var device = Configurable(net, watcher);
                net.Net.Until(() => device.Sources.Values.Select(s => s.Name.CurrentValue.Value).OrderBy(n => n).SequenceEqual(new[] { "Analog (1)", "Playlist", "Radio" }));
                // Waits for the service's allowed values before any setter is called.
                net.Net.Until(() => device.StreamingServices.Values.Any(s => s.Visibility.AllowedValues.Value.Any()));
                Assert.Equal("calm-radio", net.Net.Read(() => device.StreamingServices.Values.Single().ServiceId));

                // Each setter's task must yield true, awaited through VolkanoNetwork.Await with
                // its 30-second limit.
                Assert.True(net.Await(() => device.SetRoomName("Study")));
                Assert.True(net.Await(() => device.SetSourceVisibility("Radio", false)));
                Assert.True(net.Await(() => device.SetSourceName("Analog (1)", "Turntable")));
                Assert.True(net.Await(() => device.SetStreamingServiceEnabled("calm-radio", true)));

                // A visibility of 0 means hidden; the room's source list below reports Radio as
                // not Visible.
                net.Net.Until(() => device.RoomName.CurrentValue.Value == "Study" && Source(device, "Radio").Visibility.CurrentValue.Value == 0
                    && Source(device, "Analog (1)").Name.CurrentValue.Value == "Turntable" && device.StreamingServices.Values.Single().Visibility.CurrentValue.Value == 1);
                net.Net.Until(() => net.Net.House.RoomsAvailable.Values.Any(r => r.Name == "Study"));
                var sources = net.Net.Read(() => net.Net.Room("Study").Sources.Value.ToList());
                Assert.Equal("Turntable", sources.Single(s => s.SystemName == "Analog (1)").Name);
                Assert.False(sources.Single(s => s.SystemName == "Radio").Visible);
                // Enabling the service writes "1" to the player's calmradioEnabled config value.
                Assert.Equal("1", net.Await(() => net.Topology.Devices.Values.Single().ProxyConfigApp.GetValue("calmradioEnabled")));
                net.Net.Do(watcher.Dispose);
            }
        }

        [Fact]
        public void APlayerInFallbackStaysListedButCannotBeConfiguredUntilBackInMain()
        {
            using (var net = new VolkanoNetwork())
            {
                // The watcher is created before the player is added, with no streaming service
                // ids.
                var watcher = new ConfigurableDeviceWatcher(net.Net.Log, net.Net.Thread, net.Topology, new string[0]);
                net.Net.Run(VolkanoNetwork.kPlayer + "wait");
                var device = Configurable(net, watcher);

                net.Net.Do(() => net.Topology.Devices.Values.Single().ProxyVolkano.BootToFallback());
                // In fallback the device stays available, but its reason changes to IsInFallback.
                net.Net.Until(() => device.IsDeviceAvailable.Value && device.UnsupportedReason.Value == EUnsupportedConfigurationReason.IsInFallback);
                Assert.False(net.Net.Read(() => device.SupportsConfiguration.Value));
                // The watcher keeps the same device object through the mode change.
                Assert.Same(device, net.Net.Read(() => watcher.Devices.Values.Single()));
                var set = net.Net.Read(() => device.SetRoomName("Study"));
                // The setter's task fails with ProxyNotPresentException rather than returning
                // false.
                Assert.IsType<ProxyNotPresentException>(Assert.Throws<System.AggregateException>(() => set.Wait()).InnerException);

                net.Net.Do(() => net.Topology.Devices.Values.Single().ProxyVolkano.BootToMain());
                net.Net.Until(() => device.SupportsConfiguration.Value && device.UnsupportedReason.Value == EUnsupportedConfigurationReason.None);
                // Once the player is removed from the network, the reason reads Unavailable.
                net.Net.Run("network remove kitchen\nwait");
                Assert.Equal(EUnsupportedConfigurationReason.Unavailable, net.Net.Read(() => device.UnsupportedReason.Value));
                net.Net.Do(watcher.Dispose);
            }
        }
    }
}
