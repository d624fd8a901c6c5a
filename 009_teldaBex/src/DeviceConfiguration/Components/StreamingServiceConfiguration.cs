/*
 * Tracks which streaming services the device exposes an on/off setting for and offers one enum
 * value per service. The constructor maps each supported service id to the key expected on the
 * device, made by removing '-' and '.', lowercasing and appending "Enabled". UpdateProxy asks the
 * new config-app proxy for all its keys in the background; then, on the watchable thread,
 * UpdateServiceList keeps only keys in that map, disposes values whose keys are gone, adds new
 * ones and passes the proxy to all. SetServiceEnabled turns a service id into its key the same way
 * and writes 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using ohLog;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.Components
{
    internal class StreamingServiceConfiguration : IStreamingServiceConfiguration
    {
        private readonly ILog log;
        private readonly IWatchableThread thread;
        /// <summary>
        /// Cancelled in Dispose so a GetKeys continuation that has not yet started is skipped.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Maps expected device key to the original service id, e.g. "radioplus2Enabled" to
        /// "Radio.Plus-2".
        /// </summary>
        private readonly Dictionary<string, string> streamingServiceIdLookup;
        /// <summary>
        /// Keyed by device key, not by service id; mirrors watchableStreamingServices and owns each
        /// value.
        /// </summary>
        private readonly Dictionary<string, StreamingServiceConfigurationValue> serviceConfigLookup;
        private readonly WatchableUnordered<IStreamingServiceConfigurationValue> watchableStreamingServices;
        private bool disposed;
        private IProxyConfigApp proxyConfigApp;

        public StreamingServiceConfiguration(ILog log,
                                             IWatchableThread thread,
                                             IEnumerable<string> supportedServiceIds)
        {
            this.log = log;
            this.thread = thread;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.serviceConfigLookup = new Dictionary<string, StreamingServiceConfigurationValue>();
            this.watchableStreamingServices = new WatchableUnordered<IStreamingServiceConfigurationValue>(this.thread);
            this.streamingServiceIdLookup = GenerateStreamingServiceIdLookup(supportedServiceIds);
        }

        /// <summary>
        /// A collection of streaming services that for each service, contains the enumerated value of that service.
        /// </summary>
        public IWatchableUnordered<IStreamingServiceConfigurationValue> StreamingServices => watchableStreamingServices;

        public void UpdateProxy(IProxyConfigApp newProxy)
        {
            // The same proxy means no new key fetch. A null proxy only clears the field; existing
            // values keep whatever proxy they had.
            if (proxyConfigApp == newProxy)
            {
                return;
            }

            proxyConfigApp = newProxy;

            if (proxyConfigApp != null)
            {
                // A faulted fetch is logged with its base exception and leaves the service list as
                // it was; a cancelled fetch runs no continuation.
                proxyConfigApp.GetKeys().ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            log.With(nameof(StreamingServiceConfiguration), nameof(UpdateProxy))
                                .Write("Failed to get keys from service.", t.Exception.GetBaseException());
                            return;
                        }

                        // The list is changed only on the watchable thread, and the disposed check
                        // covers a continuation that was already running when Dispose cancelled
                        // the token.
                        thread.Schedule(() =>
                        {
                            if (!disposed)
                            {
                                UpdateServiceList(t.Result);
                            }
                        });
                    },
                    cancellationTokenSource.Token,
                    TaskContinuationOptions.NotOnCanceled,
                    TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Unknown ids give a faulted task. The lookup is keyed by device key, e.g. "tidalEnabled",
        /// so the id is turned into its key first.
        /// </summary>
        public Task<bool> SetServiceEnabled(string serviceId, bool isEnabled)
        {
            StreamingServiceConfigurationValue configValue = null;
            // Example: serviceId "Radio.Plus-2" gives key "radioplus2Enabled"; an id whose key is
            // not currently reported by the device gives a faulted task, even if it was supported
            // at construction.
            if (!serviceConfigLookup.TryGetValue($"{SanitizeStreamingServiceId(serviceId)}Enabled", out configValue))
            {
                return Task.FromException<bool>(new Exception($"The service with id '{serviceId}' is not found."));
            }

            Do.Assert(configValue != null, "ServiceId was present but the config value was null.");
            return configValue.SetEnabled(isEnabled);
        }

        private Dictionary<string, string> GenerateStreamingServiceIdLookup(IEnumerable<string> supportedServiceIds)
        {
            var serviceIdLookup = new Dictionary<string, string>();
            // Dictionary.Add throws if two ids sanitise to the same key, e.g. "a-b" and "a.b", so
            // supported ids must stay distinct after sanitising.
            foreach (var primaryKey in supportedServiceIds)
            {
                // Generate the key that we would expect the service to have 
                var serviceKey = $"{SanitizeStreamingServiceId(primaryKey)}Enabled";
                serviceIdLookup.Add(serviceKey, primaryKey);
            }

            return serviceIdLookup;
        }

        private void UpdateServiceList(IEnumerable<IConfigurationKeyValue> serviceKeys)
        {
            // Device keys that have a known service id; anything the device reports for other
            // settings is ignored.
            HashSet<string> supportedKeySet = new HashSet<string>(serviceKeys
                .Where(x => streamingServiceIdLookup.Keys.Contains(x.Key))
                .Select(x => x.Key));

            // Removal runs first over a copied key list, since entries are deleted inside the
            // loop.
            foreach (var existingKey in new List<string>(serviceConfigLookup.Keys))
            {
                if (!supportedKeySet.Contains(existingKey))
                {
                    StreamingServiceConfigurationValue value = serviceConfigLookup[existingKey];
                    watchableStreamingServices.Remove(value);
                    serviceConfigLookup.Remove(existingKey);
                    value.Dispose();
                }
            }

            IEnumerable<IConfigurationKeyValue> serviceKeysOfInterest = serviceKeys
                .Where(x => streamingServiceIdLookup.Keys.Contains(x.Key));
            foreach (var serviceKey in serviceKeysOfInterest)
            {
                var key = serviceKey.Key;
                var serviceId = streamingServiceIdLookup[key];

                // A key already present keeps its value object; only unseen keys get a new
                // EnumConfigurationValue wrapped with their service id.
                if (!serviceConfigLookup.ContainsKey(key))
                {
                    var value = new EnumConfigurationValue(key, thread, log);
                    var serviceValue = new StreamingServiceConfigurationValue(serviceId, value);
                    serviceConfigLookup.Add(key, serviceValue);
                    watchableStreamingServices.Add(serviceValue);
                }
            }

            // Every value, old or new, is handed the current proxy, so newly added ones get bound
            // and existing ones receive it as well.
            foreach (var serviceConfig in serviceConfigLookup.Values)
            {
                serviceConfig.UpdateProxy(proxyConfigApp);
            }
        }

        private string SanitizeStreamingServiceId(string serviceId)
        {
            var builder = new StringBuilder();
            // Only '-' and '.' are removed and letters are lowercased with the invariant culture;
            // other characters such as spaces or '_' stay. A null id throws when enumerated.
            foreach (char c in serviceId)
            {
                if (c != '-' && c != '.')
                {
                    var sanitisedChar = char.ToLowerInvariant(c);
                    builder.Append(sanitisedChar);
                }
            }

            return builder.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;

                // Cancelling before disposing the token source stops pending GetKeys
                // continuations; the watchable set is then disposed along with every value it
                // held.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();

                watchableStreamingServices.Dispose();

                foreach (var streamingConfigValue in this.serviceConfigLookup.Values)
                {
                    streamingConfigValue.Dispose();
                }

                serviceConfigLookup.Clear();
            }
        }
    }
}
