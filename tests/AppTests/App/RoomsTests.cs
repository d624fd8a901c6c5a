using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    /// <summary>
    /// Rooms, standby and grouping as the main, rooms and group screens drive them.
    /// </summary>
    public class RoomsTests
    {
        private const string kTwoPlayers = "network add player kitchen Kitchen \"Kitchen DS\"\nnetwork add player lounge Lounge \"Lounge DS\"\nwait";

        private static string[] Names(RoomsViewModel aRooms)
        {
            return aRooms.Rooms.Select(r => r.Name).OrderBy(n => n).ToArray();
        }

        // A2: the rooms found are listed, the first becomes the current room and the main screen's
        // caption; choosing another on the rooms screen makes it current and closes the screen;
        // refreshing discovery keeps the list.
        [Fact]
        public void TheRoomsScreenListsTheRoomsAndChoosesTheCurrentOne()
        {
            using (var run = PlaybackTests.Start(kTwoPlayers))
            {
                var main = run.Shown<KazooViewModel>();

                run.On(() => main.CommandRooms.Execute(null));
                var rooms = run.Shown<RoomsViewModel>();
                run.Until(() => Names(rooms).SequenceEqual(new[] { "Kitchen", "Lounge" }), "both rooms listed");
                Assert.True(run.On(() => rooms.Rooms.Single(r => r.Name == "Kitchen").IsSelected));

                run.On(() => rooms.CommandRefresh.Execute(null));
                run.On(() => rooms.CommandSet.Execute(rooms.Rooms.Single(r => r.Name == "Lounge")));

                run.Until(() => main.RoomNameAndListenerCount == "Lounge", "Lounge current");
                run.Until(() => !run.Host.Presenter.Shown.Contains(rooms), "rooms screen closed");
                Assert.Equal("Lounge", run.On(() => run.Model.Settings.Room));
            }
        }

        // A3: the main screen puts the current room in standby and wakes it; the rooms screen puts
        // every room in standby, and a room's item or its group screen wakes it.
        [Fact]
        public void RoomsGoToStandbyAndWake()
        {
            using (var run = PlaybackTests.Start(kTwoPlayers))
            {
                var main = run.Shown<KazooViewModel>();

                run.On(() => main.CommandStandby.Execute(null));
                run.Until(() => main.RoomStatus.IsStandby, "Kitchen in standby");
                run.On(() => main.CommandStandby.Execute(null));
                run.Until(() => !main.RoomStatus.IsStandby, "Kitchen awake");

                run.On(() => main.CommandRooms.Execute(null));
                var rooms = run.Shown<RoomsViewModel>();
                run.Until(() => rooms.RoomCount == 2, "both rooms listed");
                run.On(() => rooms.CommandStandbyAll.Execute(null));
                run.Until(() => rooms.Rooms.All(r => r.IsStandby), "all rooms in standby");
                Assert.True(run.On(() => main.RoomStatus.IsStandby));

                var lounge = run.On(() => rooms.Rooms.Single(r => r.Name == "Lounge"));
                run.On(() => lounge.CommandStandby.Execute(null));
                run.Until(() => !lounge.IsStandby, "Lounge awake");

                run.On(() => rooms.Rooms.Single(r => r.Name == "Kitchen").CommandGroup.Execute(null));
                var group = run.Shown<GroupViewModel>();
                run.Until(() => group.Room != null && group.IsStandby, "group screen shows Kitchen in standby");
                run.On(() => group.CommandStandby.Execute(null));
                run.Until(() => !group.IsStandby && !main.RoomStatus.IsStandby, "Kitchen awake");
            }
        }

        // A4: the group screen lists the other rooms; choosing one groups it (shown as in the group,
        // listed as a listener, counted in the caption) and choosing it again ungroups it; group all
        // and ungroup all act on every room listed, listeners included; a listener row ungroups its room.
        [Fact]
        public void TheGroupScreenGroupsAndUngroupsRooms()
        {
            using (var run = PlaybackTests.Start(kTwoPlayers.Replace("wait", "network add player nook Nook \"Nook DS\"\nwait")))
            {
                var main = run.Shown<KazooViewModel>();
                run.On(() => main.CommandRooms.Execute(null));
                var rooms = run.Shown<RoomsViewModel>();
                run.Until(() => rooms.RoomCount == 3, "three rooms listed");

                var kitchen = run.On(() => rooms.Rooms.Single(r => r.Room.Name == "Kitchen"));
                run.On(() => kitchen.CommandGroup.Execute(null));
                var group = run.Shown<GroupViewModel>();
                RoomItemInGroup Lounge() => group.Rooms.SingleOrDefault(r => r.Room.Name == "Lounge");
                run.Until(() => group.Rooms.Count == 2 && Lounge() != null, "Lounge and Nook offered");

                run.On(() => group.CommandSet.Execute(Lounge()));
                run.Until(() => Lounge()?.InGroup == true, "Lounge shown in the group");
                run.Until(() => kitchen.Listeners != null && kitchen.Listeners.Select(l => l.Name).SequenceEqual(new[] { "Lounge" }), "Lounge listens");
                run.Until(() => main.RoomNameAndListenerCount == "Kitchen +1", "caption counts the listener");

                run.On(() => group.CommandSet.Execute(Lounge()));
                run.Until(() => Lounge()?.InGroup == false && kitchen.ListenerCount == 0 && main.RoomNameAndListenerCount == "Kitchen", "Lounge ungrouped");

                run.On(() => group.CommandGroupAll.Execute(null));
                run.Until(() => group.Rooms.Count == 2 && group.Rooms.All(r => r.InGroup) && main.RoomNameAndListenerCount == "Kitchen +2", "all grouped");
                run.On(() => kitchen.Listeners.Single(l => l.Name == "Nook").CommandUnGroup.Execute(null));
                run.Until(() => main.RoomNameAndListenerCount == "Kitchen +1", "Nook ungrouped from its listener row");
                run.On(() => group.CommandUnGroupAll.Execute(null));
                run.Until(() => kitchen.ListenerCount == 0 && main.RoomNameAndListenerCount == "Kitchen" && !group.Rooms.Any(r => r.InGroup), "all ungrouped");
            }
        }
    }
}
