using System.Linq;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    public class MockingTests
    {
        // A36: a script posted to the mocking server adds a stand-in player whose room the rooms
        // screen lists; changing and removing it by script follows; a bad script answers
        // Success false with the reason.
        [Fact]
        public void ScriptsAddChangeAndRemovePlayersAndABadScriptFails()
        {
            using (var run = new AppRun())
            {
                var main = run.Shown<KazooViewModel>();
                run.Mock("network add player p1 Kitchen \"Kitchen DS\"\nwait");
                run.On(() => main.CommandRooms.Execute(null));
                var rooms = run.Shown<RoomsViewModel>();
                run.Until(() => rooms.Rooms.Select(r => r.Name).SequenceEqual(new[] { "Kitchen" }), "Kitchen listed");

                run.Mock("network p1 room Lounge\nwait");
                run.Until(() => rooms.Rooms.Select(r => r.Name).SequenceEqual(new[] { "Lounge" }), "Lounge listed");
                run.Mock("network remove p1\nwait");
                run.Until(() => rooms.IsEmpty, "no rooms");

                var result = run.MockResult("network p2 room Study");
                Assert.False(result.Success);
                Assert.False(string.IsNullOrEmpty(result.Message));
            }
        }
    }
}
