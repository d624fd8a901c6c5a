/*
 * Wraps one device as a configurable device that exposes its room name, sources and streaming
 * services as watchable values and passes each setter to the component that owns that value. When
 * OnDeviceUpdated receives a device, including null, it first recalculates whether configuration
 * is supported and why not. It then hands the device's product and config-app proxies to the three
 * components. The components and both watchables are created before the constructor calls
 * UpdateUnderlyingDevice. Dispose tears them all down before the base class.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Os;
using CyreTro.Os.App;
using teldaBex.DeviceConfiguration.Components;
using teldaBex.DeviceConfiguration.ConfigurationValues;

namespace teldaBex.DeviceConfiguration
{
    internal class ConfigurableDevice : Common.ProductBase, IConfigurableDevice
    {
        private readonly SourceConfiguration sourceConfiguration;
        private readonly RoomInformationConfiguration roomInformationConfiguration;
        /// <summary>
        /// True only when a device is present, is the main one and reports that it supports
        /// configuration; starts false until the first device update.
        /// </summary>
        private readonly Watchable<bool> watchableSupportsConfiguration;
        private readonly StreamingServiceConfiguration streamingServiceConfiguration;
        /// <summary>
        /// Why configuration is unavailable; starts at None and is recalculated together with
        /// SupportsConfiguration on every device update.
        /// </summary>
        private readonly Watchable<EUnsupportedConfigurationReason> watchableUnsupportedReason;

        public ConfigurableDevice(IVolkanoDevice device, IWatchableThread thread, ILog log, IEnumerable<string> supportedStreamingServiceIds)
            :base(log, thread)
        {
            sourceConfiguration = new SourceConfiguration(Thread, Log);
            roomInformationConfiguration = new RoomInformationConfiguration(Thread, Log);
            streamingServiceConfiguration = new StreamingServiceConfiguration(Log, Thread, supportedStreamingServiceIds);

            watchableSupportsConfiguration = new Watchable<bool>(Thread, nameof(SupportsConfiguration), false);

            watchableUnsupportedReason = new Watchable<EUnsupportedConfigurationReason>(Thread, "UnsupportedREa", EUnsupportedConfigurationReason.None);
            
            // Kept last, so every component and watchable is already assigned when the base class
            // acts on the initial device.
            UpdateUnderlyingDevice(device);
        }

        public IWatchable<bool> SupportsConfiguration => watchableSupportsConfiguration;

        public IWatchable<EUnsupportedConfigurationReason> UnsupportedReason => watchableUnsupportedReason;

        public IStringConfigurationValue RoomName => roomInformationConfiguration.RoomName;

        public IWatchableUnordered<IStreamingServiceConfigurationValue> StreamingServices => streamingServiceConfiguration.StreamingServices;

        public IWatchableUnordered<ISourceConfigurationValue> Sources => sourceConfiguration.Sources;

        /// <summary>
        /// Each setter only delegates; validation, the proxy call and the meaning of the returned
        /// flag come from the owning component.
        /// </summary>
        public Task<bool> SetRoomName(string newRoomName)
        {
            return roomInformationConfiguration.SetRoomName(newRoomName);
        }

        public Task<bool> SetSourceName(string sourceSystemName, string newSourceName)
        {
            return sourceConfiguration.SetSourceName(sourceSystemName, newSourceName);
        }

        public Task<bool> SetSourceVisibility(string sourceSystemName, bool isSourceVisible)
        {
            return sourceConfiguration.SetSourceVisibility(sourceSystemName, isSourceVisible);
        }

        public Task<bool> SetStreamingServiceEnabled(string serviceId, bool serviceEnabled)
        {
            return streamingServiceConfiguration.SetServiceEnabled(serviceId, serviceEnabled);
        }

        protected override void OnDeviceUpdated(IVolkanoDevice newDevice)
        {
            UpdateSupportsConfiguration(newDevice);
            // Null-conditional access means a removed device hands null proxies to every component
            // rather than throwing.
            UpdateProxies(newDevice?.ProxyProduct, newDevice?.ProxyConfigApp);
        }

        private void UpdateSupportsConfiguration(IVolkanoDevice device)
        {
            var hasDevice = device != null;
            var isMain = device != null && device.IsMain;
            var deviceSupportsConfiguration = hasDevice && device.SupportsConfiguration;
            // The result is true only if all three checks pass; for example a main device without
            // configuration support publishes false.
            var supportsConfiguration = hasDevice && isMain && deviceSupportsConfiguration;

            watchableSupportsConfiguration.Update(supportsConfiguration);

            // The reason is refreshed every time support is, so the two watchables move together.
            UpdateUnsupportedReason(device);
        }
        
        /// <summary>
        /// Checks run in order and the first match wins: no device gives Unavailable, device
        /// support gives None, fallback mode gives IsInFallback, a missing config-app proxy gives
        /// NoConfigAppService, and anything else gives Unknown. For example, a fallback device with
        /// no config-app proxy reports IsInFallback.
        /// </summary>
        private void UpdateUnsupportedReason(IVolkanoDevice device)
        {
            if (device == null)
            {
                watchableUnsupportedReason.Update(EUnsupportedConfigurationReason.Unavailable);
                return;
            }
            
            if (device.SupportsConfiguration)
            {
                watchableUnsupportedReason.Update(EUnsupportedConfigurationReason.None);
                return;
            }

            if (device.IsFallback)
            {
                watchableUnsupportedReason.Update(EUnsupportedConfigurationReason.IsInFallback);
                return;
            }

            if (device.ProxyConfigApp == null)
            {
                watchableUnsupportedReason.Update(EUnsupportedConfigurationReason.NoConfigAppService);
                return;
            }
            
            watchableUnsupportedReason.Update(EUnsupportedConfigurationReason.Unknown);
        }

        /// <summary>
        /// Only source configuration receives the product proxy as well as the config-app proxy.
        /// </summary>
        private void UpdateProxies(IProxyProduct proxyProduct, IProxyConfigApp proxyConfigApp)
        {
            roomInformationConfiguration.UpdateProxy(proxyConfigApp);
            streamingServiceConfiguration.UpdateProxy(proxyConfigApp);
            sourceConfiguration.UpdateProxy(proxyProduct, proxyConfigApp);
        }

        /// <summary>
        /// The Disposed guard makes the components and watchables be disposed once, while
        /// base.Dispose still runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !Disposed)
            {
                sourceConfiguration.Dispose();
                roomInformationConfiguration.Dispose();
                streamingServiceConfiguration.Dispose();

                watchableSupportsConfiguration.Dispose();

                watchableUnsupportedReason.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
