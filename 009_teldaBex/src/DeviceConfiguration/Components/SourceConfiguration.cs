/*
 * Keeps a watchable set of per-source configuration values in step with the product's source XML.
 * UpdateProxy first swaps the product proxy, whose SourceXml watcher calls UpdateSourceList with
 * each new XML, then swaps the config-app proxy and hands it to every existing source value.
 * UpdateSourceList parses the XML, drops sources of filtered types, adds values for new system
 * names and disposes those that vanished, so sourceConfigLookup and watchableSources hold the same
 * items. SetSourceName and SetSourceVisibility look a source up by its system name and forward the
 * write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using teldaBex.DeviceConfiguration.ConfigurationValues;
using ohLog;
using CyreTro.Os;
using CyreTro.Os.App;

namespace teldaBex.DeviceConfiguration.Components
{
    internal class SourceConfiguration : IDisposable
    {
        /// <summary>
        /// Source types left out of the list; a parsed source whose Type is in this set gets no
        /// configuration value.
        /// </summary>
        private static readonly HashSet<string> kFilteredSourceTypes = new HashSet<string>
        {
            "Private",
        };
        private readonly ILog log;
        private readonly IWatchableThread thread;
        private readonly SourceXmlParser sourceXmlParser;
        /// <summary>
        /// Keyed by source system name; holds the same values as watchableSources, and this class
        /// owns and disposes each one.
        /// </summary>
        private readonly Dictionary<string, SourceConfigurationValue> sourceConfigLookup;
        private readonly WatchableUnordered<ISourceConfigurationValue> watchableSources;
        private bool disposed;
        private IProxyProduct proxyProduct;
        private IDisposable sourceXmlWatcher;
        private IProxyConfigApp proxyConfigApp;

        public SourceConfiguration(IWatchableThread thread, ILog log)
        {
            this.log = log;
            this.thread = thread;
            this.sourceXmlParser = new SourceXmlParser();
            this.sourceConfigLookup = new Dictionary<string, SourceConfigurationValue>();
            this.watchableSources = new WatchableUnordered<ISourceConfigurationValue>(this.thread);
        }

        public IWatchableUnordered<ISourceConfigurationValue> Sources => watchableSources;

        /// <summary>
        /// The product proxy is swapped before the config-app proxy, so if the watcher calls back
        /// at once, values made then get the old proxyConfigApp, which the second step then
        /// replaces on every value.
        /// </summary>
        public void UpdateProxy(IProxyProduct newProxyProduct, IProxyConfigApp newProxyConfigApp)
        {
            UpdateProxyProduct(newProxyProduct);
            UpdateProxyConfigApp(newProxyConfigApp);
        }

        public Task<bool> SetSourceName(string sourceSystemName, string newSourceName)
        {
            SourceConfigurationValue sourceConfigValue = null;
            if (!sourceConfigLookup.TryGetValue(sourceSystemName, out sourceConfigValue))
            {
                // An unknown system name gives a faulted task instead of a throw, so callers see
                // the error when they await it.
                return Task.FromException<bool>(
                    new Exception($"Source with the system name '{sourceSystemName}' not found."));
            }
            Do.Assert(sourceConfigValue != null, "SourceConfigurationValue was present but null");
            return sourceConfigValue.SetName(newSourceName);
        }

        public Task<bool> SetSourceVisibility(string sourceSystemName, bool isSourceVisible)
        {
            SourceConfigurationValue sourceConfigValue = null;
            if (!sourceConfigLookup.TryGetValue(sourceSystemName, out sourceConfigValue))
            {
                return Task.FromException<bool>(
                    new Exception($"Source with the system name '{sourceSystemName}' not found."));
            }
            Do.Assert(sourceConfigValue != null, "SourceConfigurationValue was present but null");
            return sourceConfigValue.SetVisibility(isSourceVisible);
        }

        private void UpdateProxyProduct(IProxyProduct newProxyProduct)
        {
            // The same instance means nothing to do, which keeps the existing watcher and avoids a
            // second subscription.
            if (proxyProduct == newProxyProduct)
            {
                return;
            }

            proxyProduct = newProxyProduct;

            // The old watcher is released before subscribing to the new product, so XML from the
            // previous product stops reaching UpdateSourceList. With a null product, existing
            // source values are left as they are.
            sourceXmlWatcher?.Dispose();
            sourceXmlWatcher = null;

            if (proxyProduct != null)
            {
                sourceXmlWatcher = proxyProduct.SourceXml.CreateWatcher(UpdateSourceList);
            }
        }

        private void UpdateProxyConfigApp(IProxyConfigApp newProxyConfigApp)
        {
            if (proxyConfigApp == newProxyConfigApp)
            {
                return;
            }

            proxyConfigApp = newProxyConfigApp;

            foreach (var sourceConfigValue in sourceConfigLookup.Values)
            {
                sourceConfigValue.UpdateProxy(proxyConfigApp);
            }
        }

        private void UpdateSourceList(string sourceXml)
        {
            // Parsing uses proxyProduct's current name; a parse error, or a duplicate system name
            // making ToDictionary throw, happens before any change to the lookup, is logged and is
            // reported as OnSourceXmlParsed(false).
            try
            {
                // Filter out sources that the user can't use
                Dictionary<string, ITopology2Source> sourceLookup = sourceXmlParser.ParseSourceXml(sourceXml, proxyProduct.Name.Value)
                    .Where(s => !kFilteredSourceTypes.Contains(s.Type))
                    .ToDictionary(s => s.SystemName);

                foreach (KeyValuePair<string, ITopology2Source> source in sourceLookup)
                {
                    var systemName = source.Key;
                    var type = source.Value.Type;
                    // Existing entries are kept as they are, even if the source's type changed, so
                    // their values and proxy bindings survive a re-parse.
                    if (!sourceConfigLookup.ContainsKey(systemName))
                    {
                        var value = new SourceConfigurationValue(type, systemName, thread, log);
                        value.UpdateProxy(proxyConfigApp);
                        sourceConfigLookup.Add(systemName, value);
                        watchableSources.Add(value);
                    }
                }

                // Keys are copied to a list because entries are removed from the dictionary inside
                // the loop.
                foreach (var systemName in new List<string>(sourceConfigLookup.Keys))
                {
                    if (!sourceLookup.ContainsKey(systemName))
                    {
                        SourceConfigurationValue value = sourceConfigLookup[systemName];
                        sourceConfigLookup.Remove(systemName);
                        watchableSources.Remove(value);
                        // The value is taken out of both collections before it is disposed, since
                        // this class owns it.
                        value.Dispose();
                    }
                }
                OnSourceXmlParsed(true);
            }
            catch (Exception ex)
            {
                log.With(nameof(SourceConfiguration), nameof(UpdateSourceList)).Write("Failed to parse SourceXML values", ex);
                OnSourceXmlParsed(false);
            }
        }

        /// <summary>
        /// Hook called after each XML update with whether it parsed; it does nothing here and is
        /// for derived classes to override.
        /// </summary>
        protected internal virtual void OnSourceXmlParsed(bool wasSuccess)
        {

        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes a second Dispose do nothing; the XML watcher is released
            // before the values it would update are disposed.
            if (disposing && !disposed)
            {
                disposed = true;

                sourceXmlWatcher?.Dispose();
                sourceXmlWatcher = null;

                watchableSources.Dispose();

                foreach (SourceConfigurationValue sourceConfigValue in this.sourceConfigLookup.Values)
                {
                    sourceConfigValue.Dispose();
                }
                sourceConfigLookup.Clear();
            }
        }
    }
}
