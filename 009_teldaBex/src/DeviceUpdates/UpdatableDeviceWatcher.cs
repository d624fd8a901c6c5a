/*
 * Keeps one UpdatableDevice per MAC address for the devices in the topology's unordered device
 * list, and publishes them as a watchable collection. Registration with the topology is scheduled
 * on the watchable thread. Add and remove callbacks then create a wrapper or re-point the existing
 * wrapper at the new device object.
 */
using System;
using System.Collections.Generic;
using ohLog;
using CyreTro.Os;
using CyreTro.Os.App;
namespace teldaBex.DeviceUpdates
{
    public class UpdatableDeviceWatcher : IUnorderedWatcher<IVolkanoDevice>, IUpdatableDeviceWatcher
    {
        private readonly ILog log;
        private readonly IWatchableThread thread;
        private readonly ITopologyVolkano topologyVolkano;
        /// <summary>
        /// Keyed by MAC address, so a device object that reappears under the same MAC reuses its
        /// wrapper and its watchables.
        /// </summary>
        private readonly Dictionary<string, UpdatableDevice> deviceList;
        private readonly WatchableUnordered<IUpdatableDevice> watchableUpdatableDevices;

        public UpdatableDeviceWatcher(ILog log, IWatchableThread thread, ITopologyVolkano topologyVolkano)
        {
            this.log = log;
            this.thread = thread;
            this.topologyVolkano = topologyVolkano;
            deviceList = new Dictionary<string, UpdatableDevice>();
            watchableUpdatableDevices = new WatchableUnordered<IUpdatableDevice>(this.thread);

            this.thread.Schedule(() => this.topologyVolkano.Devices.AddWatcher(this));
        }

        public IWatchableUnordered<IUpdatableDevice> Devices => watchableUpdatableDevices;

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
            var macAddress = item.MacAddress;

            if (deviceList.ContainsKey(macAddress))
            {
                // A known MAC only swaps the underlying device; nothing new is added to the
                // published collection.
                deviceList[macAddress].UpdateUnderlyingDevice(item);
            }
            else
            {
                var updatableDevice = new UpdatableDevice(item, thread, log);
                deviceList[macAddress] = updatableDevice;
                watchableUpdatableDevices.Add(updatableDevice);
            }
        }

        /// <summary>
        /// The wrapper is kept and given a null device instead of being removed, so it stays in
        /// Devices and can be filled again by a later add with the same MAC.
        /// </summary>
        public void UnorderedRemove(IVolkanoDevice item)
        {
            var macAddress = item.MacAddress;

            if (deviceList.ContainsKey(macAddress))
            {
                deviceList[macAddress].UpdateUnderlyingDevice(null);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops topology callbacks before the wrappers they would touch are disposed.
                thread.Execute(() => { topologyVolkano.Devices.RemoveWatcher(this); });

                foreach (var device in deviceList.Values)
                {
                    device.Dispose();
                }

                deviceList.Clear();
                watchableUpdatableDevices.Dispose();
            }
        }
    }
}
