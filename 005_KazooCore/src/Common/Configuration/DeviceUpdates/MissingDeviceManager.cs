/*
 * Counts adds minus removes per MAC address as reported by the topology's device watcher, and
 * publishes whether any count has fallen to zero or below. It registers itself as a watcher on the
 * thread and unregisters from Dispose. The open, initialised and close callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using CyreTro.Os;
using CyreTro.Os.App;

namespace Core.Common.Configuration.DeviceUpdates
{
    /// <summary>
    /// Tells whether a player seen on the update network has gone and not come back, as one does
    /// while it restarts into new firmware.
    /// </summary>
    public class MissingDeviceManager : IUnorderedWatcher<IVolkanoDevice>, IDisposable
    {
        private readonly IWatchableThread thread;
        private readonly ITopologyVolkano topologyVolkano;
        /// <summary>
        /// For example, adding A gives 1 and removing A gives 0, which makes missing true; adding A
        /// again gives 1 and clears it. A remove for a MAC never added changes nothing.
        /// </summary>
        private readonly Dictionary<string, int> present = new Dictionary<string, int>();
        /// <summary>
        /// Starts false and is only pushed a new value when the answer changes.
        /// </summary>
        private readonly BehaviorSubject<bool> hasMissingDevices = new BehaviorSubject<bool>(false);

        public MissingDeviceManager(IWatchableThread thread, ITopologyVolkano topologyVolkano)
        {
            this.thread = thread;
            this.topologyVolkano = topologyVolkano;
            thread.Schedule(() => topologyVolkano.Devices.AddWatcher(this));
        }

        public IObservable<bool> HasMissingDevices => hasMissingDevices;

        public void UnorderedOpen()
        {
        }

        public void UnorderedInitialised()
        {
        }

        public void UnorderedClose()
        {
        }

        public void UnorderedAdd(IVolkanoDevice item)
        {
            int count;
            // TryGetValue leaves count at 0 for an unseen MAC, so the first add stores 1.
            present.TryGetValue(item.MacAddress, out count);
            present[item.MacAddress] = count + 1;
            Publish();
        }

        public void UnorderedRemove(IVolkanoDevice item)
        {
            int count;
            if (present.TryGetValue(item.MacAddress, out count))
            {
                present[item.MacAddress] = count - 1;
            }
            Publish();
        }

        private void Publish()
        {
            var missing = present.Values.Any(c => c <= 0);
            // Comparing with the current value means subscribers see only changes.
            if (missing != hasMissingDevices.Value)
            {
                hasMissingDevices.OnNext(missing);
            }
        }

        public void Dispose()
        {
            thread.Execute(() => topologyVolkano.Devices.RemoveWatcher(this));
            hasMissingDevices.Dispose();
        }
    }
}
