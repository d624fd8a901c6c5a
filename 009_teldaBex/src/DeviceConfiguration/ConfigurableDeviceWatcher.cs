/*
 * Watches the topology's device collection and keeps one configurable device per MAC address,
 * publishing each new one through Devices. Registration as a watcher is scheduled on the watchable
 * thread and recorded in isWatching, so Dispose only unregisters when registration happened. A
 * device that disappears stays in Devices. Its wrapper gets a null device and is reused if the
 * same address comes back.
 */
using System;
using System.Collections.Generic;
using ohLog;
using CyreTro.Os;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration
{
    public class ConfigurableDeviceWatcher : IUnorderedWatcher<IVolkanoDevice>, IConfigurableDeviceWatcher
    {
        private readonly ILog log;
        private readonly IWatchableThread thread;
        private readonly DisposeHandler disposeHandler;
        private readonly ITopologyVolkano topologyVolkano;
        private readonly IEnumerable<string> supportedStreamingServiceIds;

        /// <summary>
        /// Keyed by MAC address; entries are added but never removed until Dispose clears the whole
        /// map.
        /// </summary>
        private readonly Dictionary<string, ConfigurableDevice> deviceList;
        private readonly WatchableUnordered<IConfigurableDevice> watchableConfigurableDevices;
        private bool isWatching;

        public ConfigurableDeviceWatcher(ILog log, IWatchableThread thread, ITopologyVolkano topologyVolkano, IEnumerable<string> supportedStreamingServiceIds)
        {
            this.log = log;
            this.thread = thread;
            this.topologyVolkano = topologyVolkano;
            this.supportedStreamingServiceIds = supportedStreamingServiceIds;
            disposeHandler = new DisposeHandler();
            deviceList = new Dictionary<string, ConfigurableDevice>();

            watchableConfigurableDevices = new WatchableUnordered<IConfigurableDevice>(this.thread);

            // Tied to disposeHandler, which Dispose disposes first, so isWatching decides whether
            // there is a registration to undo.
            this.thread.ScheduleWhenNotDisposed(disposeHandler, () =>
            {
                this.topologyVolkano.Devices.AddWatcher(this);
                isWatching = true;
            });
        }

        public IWatchableUnordered<IConfigurableDevice> Devices => watchableConfigurableDevices;

        /// <summary>
        /// Open, initialised and close notifications need no action; only add and remove change
        /// state.
        /// </summary>
        public void UnorderedOpen()
        {
        }

        public void UnorderedInitialised()
        {
        }

        public void UnorderedClose()
        {
        }

        /// <summary>
        /// A known address reuses its wrapper, so subscribers to Devices keep the same object
        /// across a drop and return.
        /// </summary>
        public void UnorderedAdd(IVolkanoDevice item)
        {
            var macAddress = item.MacAddress;
            if (deviceList.ContainsKey(macAddress))
            {
                deviceList[macAddress].UpdateUnderlyingDevice(item);
            }
            else
            {
                var newDevice = new ConfigurableDevice(item, thread, log, supportedStreamingServiceIds);
                deviceList[macAddress] = newDevice;

                watchableConfigurableDevices.Add(newDevice);
            }
        }

        /// <summary>
        /// Unknown addresses are ignored; a known one keeps its wrapper, now holding a null device.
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
                disposeHandler.Dispose();

                // Runs through the same thread that set isWatching, so the flag is read and
                // cleared there.
                thread.Execute(() =>
                {
                    if (isWatching)
                    {
                        topologyVolkano.Devices.RemoveWatcher(this);
                        isWatching = false;
                    }
                });
                
                // Wrappers are disposed before the published collection that still lists them.
                foreach (var device in deviceList.Values)
                {
                    device.Dispose();
                }

                deviceList.Clear();

                watchableConfigurableDevices.Dispose();
            }
        }
    }
}
