using System.Linq;
using CyreTro.Os.App;
using Xunit;

namespace AppTests.Rooms
{
    /// <summary>
    /// Rooms, standby, volume, transport, now playing and grouping over stand-in players.
    /// </summary>
    public class RoomsTests
    {
        /// <summary>
        /// Two players, kitchen and lounge, one per room; quotes keep "Kitchen DS" as one argument,
        /// and the closing wait lets the script take effect before Run returns.
        /// </summary>
        private const string kTwoPlayers = @"network add player kitchen Kitchen ""Kitchen DS""
network add player lounge Lounge ""Lounge DS""
wait";

        [Fact]
        public void HouseListsTheRoomsOfAddedPlayersAndDropsARemovedOne()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(kTwoPlayers);
                // Rooms are compared in this order, Kitchen before Lounge.
                Assert.Equal(new[] { "Kitchen", "Lounge" }, net.Read(() => net.House.Rooms.Values.Select(r => r.Name).ToArray()));
                var left = false;
                // The action given to Join runs when the room goes away; removing the kitchen
                // player below sets left.
                net.Do(() => net.Room("Kitchen").Join(() => left = true));

                net.Run("network remove kitchen\nwait");

                Assert.Equal(new[] { "Lounge" }, net.Read(() => net.House.Rooms.Values.Select(r => r.Name).ToArray()));
                Assert.True(left);
            }
        }

        [Fact]
        public void AStaticZoneReceiverIsAvailableButNotListed()
        {
            using (var net = new RoomsNetwork())
            {
                // The zone player, with attributes ZoneReceiver and Volume, makes a Garden room
                // that RoomsAvailable holds but Rooms leaves out.
                net.Run("network add player kitchen Kitchen DS\nnetwork add player zone Garden Zone\nnetwork zone attributes ZoneReceiver Volume\nwait");

                Assert.Equal(new[] { "Kitchen" }, net.Read(() => net.House.Rooms.Values.Select(r => r.Name).ToArray()));
                Assert.Equal(new[] { "Garden", "Kitchen" }, net.Read(() => net.House.RoomsAvailable.Values.Select(r => r.Name).ToArray()));
            }
        }

        [Fact]
        public void ARoomGoesToStandbyAndWakes()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(kTwoPlayers);
                var kitchen = net.Room("Kitchen");

                // Each change is followed by Until, because the standby state updates only after
                // the players answer.
                net.Do(() => kitchen.SetStandby(true));
                net.Until(() => kitchen.Standby.Value == EStandby.On);
                net.Do(() => kitchen.SetStandby(false));
                net.Until(() => kitchen.Standby.Value == EStandby.Off);

                // A second player in the Kitchen room, put in standby while the first is awake,
                // makes the room's standby Mixed.
                net.Run("network add player sub Kitchen Sub\nnetwork sub standby true\nwait");
                Assert.Equal(EStandby.Mixed, net.Read(() => kitchen.Standby.Value));
            }
        }

        [Fact]
        public void VolumeGoesUpToTheLimitAndMutes()
        {
            using (var net = new RoomsNetwork())
            {
                // The kitchen player's volume limit is set to 31.
                net.Run(kTwoPlayers + "\nnetwork kitchen limit 31\nwait");
                var volume = net.Read(() => net.Room("Kitchen").CreateVolumeController());
                // The controller has no volume until the player reports one, so the increments
                // wait for HasVolume.
                net.Until(() => volume.HasVolume.Value);

                net.Do(() => volume.VolumeInc());
                net.Until(() => volume.Volume.Value == 31);
                // This increment is past the limit; once the mute is seen, the assert below checks
                // the volume stayed at 31.
                net.Do(() => volume.VolumeInc());
                net.Do(() => volume.SetMute(true));
                net.Until(() => volume.Mute.Value);

                Assert.Equal(31u, net.Read(() => volume.Volume.Value));
                net.Do(volume.Dispose);
            }
        }

        [Fact]
        public void TransportPlaysPausesAndSkipsAndInfoShowsTheTrack()
        {
            using (var net = new RoomsNetwork())
            {
                // Each playlist entry gives URL, title, artist, album and duration; the first
                // track's 200 is checked below as the time controller's duration.
                net.Run(kTwoPlayers + @"
network kitchen playlist add http://127.0.0.1/1.flac First Ann Album 200
network kitchen playlist add http://127.0.0.1/2.flac Second Ann Album 180
wait");
                var kitchen = net.Room("Kitchen");
                var controller = net.Read(() => kitchen.CreateController());
                var info = net.Read(() => kitchen.CreateInfoController());
                var time = net.Read(() => kitchen.CreateTimeController());
                // All three controllers must be active before Play, or the waits below could see
                // stale values.
                net.Until(() => controller.HasSourceControl.Value && info.Active.Value && time.Active.Value);

                net.Do(controller.Play);
                net.Until(() => controller.TransportState.Value == "Playing" && Title(net, info.Metadata.Value.Metadata) == "First");
                net.Until(() => controller.HasInfoNext.Value && Title(net, controller.InfoNext.Value.Metadata) == "Second");
                Assert.Equal(200u, net.Read(() => time.Duration.Value));

                net.Do(controller.Pause);
                net.Until(() => controller.TransportState.Value == "Paused");
                net.Do(controller.Next);
                // After Next the second track plays, and with no later track HasInfoNext turns
                // false.
                net.Until(() => Title(net, info.Metadata.Value.Metadata) == "Second" && !controller.HasInfoNext.Value);
                // The track command sets the current track's metadata, which info shows in place
                // of the playlist title.
                net.Run("network kitchen track \"Live Set\" Band\nwait");
                Assert.Equal("Live Set", net.Read(() => Title(net, info.Metadata.Value.Metadata)));

                net.Do(controller.Dispose);
                net.Do(info.Dispose);
                net.Do(time.Dispose);
            }
        }

        [Fact]
        public void ARoomJoinsAnothersGroupAndLeavesIt()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(kTwoPlayers);
                var kitchen = net.Room("Kitchen");
                var lounge = net.Room("Lounge");
                // Grouping needs the kitchen's sender and the lounge's enabled receiver to exist
                // first.
                net.Until(() => kitchen.ZoneSender.Value.Sender != null && lounge.ZoneReceiver.Value.Enabled);
                // The list holds the available rooms that can listen to the kitchen: only the
                // lounge here.
                var zoneList = net.Read(() => new ZoneList(net.Thread, kitchen, net.House.RoomsAvailable));
                Assert.Equal(new[] { lounge }, net.Read(() => zoneList.Values.ToArray()));

                net.Do(() => lounge.GroupWith(kitchen));
                net.Until(() => kitchen.ZoneSender.Value.HasListeners.Value);

                Assert.Equal(new[] { lounge }, net.Read(() => kitchen.ZoneSender.Value.Listeners.Values.ToArray()));
                // The lounge's receiver points back to the kitchen's room.
                Assert.Same(kitchen, net.Read(() => lounge.ZoneReceiver.Value.ZoneSender.Room));
                // A room already listening drops out of the list.
                Assert.Empty(net.Read(() => zoneList.Values.ToArray()));

                net.Do(lounge.UnGroup);
                net.Until(() => !kitchen.ZoneSender.Value.HasListeners.Value);
                // On leaving the group the lounge goes back to its Playlist source.
                Assert.Equal("Playlist", net.Read(() => lounge.Source.Value.Type));
                net.Do(zoneList.Dispose);
            }
        }

        [Fact]
        public void AZonesVolumeChangesEveryRoomOfIt()
        {
            using (var net = new RoomsNetwork())
            {
                // The script makes the lounge listen to the kitchen before any controller is made.
                net.Run(kTwoPlayers + "\nnetwork lounge listen kitchen\nwait");
                var kitchen = net.Room("Kitchen");
                net.Until(() => kitchen.ZoneSender.Value.HasListeners.Value);
                var zone = net.Read(() => kitchen.ZoneSender.Value.CreateVolumeController());
                var lounge = net.Read(() => net.Room("Lounge").CreateVolumeController());
                net.Until(() => zone.HasVolume.Value && lounge.HasVolume.Value);

                // One increment on the zone's controller raises every room of it: both read 31
                // afterwards.
                net.Do(zone.VolumeInc);

                net.Until(() => zone.Volume.Value == 31 && lounge.Volume.Value == 31);
                var provider = net.Read(() => new ZoneVolumeControllerProvider(net.Thread, kitchen));
                // The first entry is the zone's master controller, named after the sender's room,
                // then one per room: Kitchen and Lounge.
                Assert.Equal(new[] { "Kitchen", "Kitchen", "Lounge" }, net.Read(() => provider.VolumeControllers.Values.Select(c => c.Name).ToArray()));
                Assert.Same(net.Read(() => provider.MasterVolumeController.Value), net.Read(() => provider.VolumeControllers.Values.First()));
                Assert.Equal("Lounge", net.Read(() => provider.VolumeControllerForRoom("Lounge").Name));
                // the kitchen's sender changes (its player leaves and comes back, the room kept by a
                // second one) while the lounge listens: its controllers are made anew
                net.Run("network add player sub Kitchen Sub\nnetwork sub attributes Info Time\nnetwork kitchen attributes Info Time Volume Sender Pins Debug\nwait");
                net.Until(() => kitchen.ZoneSender.Value.HasListeners.Value);
                // After the kitchen's sender is replaced, the provider still lists a master and
                // both rooms, with the new master first.
                Assert.Equal(new[] { "Kitchen", "Kitchen", "Lounge" }, net.Read(() => provider.VolumeControllers.Values.Select(c => c.Name).ToArray()));
                Assert.Same(net.Read(() => provider.MasterVolumeController.Value), net.Read(() => provider.VolumeControllers.Values.First()));
                net.Do(provider.Dispose);
                net.Do(zone.Dispose);
                net.Do(lounge.Dispose);
            }
        }

        private static string Title(RoomsNetwork aNet, IMediaMetadata aMetadata)
        {
            // Gives null when the metadata has no title.
            return aMetadata[aNet.Tags.Audio.Title]?.Value;
        }
    }
}
