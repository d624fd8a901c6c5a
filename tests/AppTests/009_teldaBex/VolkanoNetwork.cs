using System;
using System.Threading.Tasks;
using AppTests.Rooms;
using CyreTro.Os;
using Xunit;

namespace AppTests.Players
{
    /// <summary>
    /// The rooms network with the update network over it, as Application builds it; stand-in
    /// players come by script.
    /// </summary>
    internal sealed class VolkanoNetwork : IDisposable
    {
        /// <summary>
        /// A player in room Kitchen with the volkano, update and config-app services.
        /// </summary>
        public const string kPlayer = "network add player kitchen Kitchen \"Kitchen DS\"\nnetwork kitchen attributes Info Time Volume Sender Volkano Update ConfigApp\n";

        public VolkanoNetwork()
        {
            Net = new RoomsNetwork();
            Topology = new TopologyVolkano(Net.NetworkSupport, Net.Thread, Net.Network, new InjectorVolkanoFactory((aAdd, aRemove, aLog) => new InjectorVolkano(aAdd, aRemove, aLog)));
        }

        public RoomsNetwork Net { get; }
        public TopologyVolkano Topology { get; }

        /// <summary>
        /// Starts an action on the network's thread and waits for its result.
        /// </summary>
        public T Await<T>(Func<Task<T>> aStart)
        {
            var task = Net.Read(aStart);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "No result");
            return task.Result;
        }

        public void Dispose()
        {
            Topology.Dispose();
            Net.Dispose();
        }
    }
}
