/*
 * Joins products found on the local network with devices associated in the cloud into one
 * published list of AssociatedLocalDevice entries. Products arrive through the IUnorderedWatcher
 * callbacks and are keyed by ProductId, while cloud devices arrive as whole snapshots from the
 * associatedDevices watchable and are keyed by SerialNumber. A product and a cloud device whose
 * strings match therefore share one entry. An entry lives in combinedLookup while productsLookup
 * or devicesLookup still holds its key, and it is disposed once both sides are gone. Every change
 * that adds or removes an entry republishes a snapshot array through Devices, and the work is
 * meant to run on the given watchable thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.Os.JalleNex.DeviceAssociation
{
    public class AssociatedDevicesWatcher : IUnorderedWatcher<IProxyProduct>, IAssociatedLocalDeviceCollection
    {
        private readonly IWatchableThread thread;
        private readonly IWatchableUnordered<IProxyProduct> productsWatchable; 
        private readonly IWatchable<IEnumerable<IAssociatedDevice>> associatedDevices;
        private readonly IWatchable<JalleNex.Authentication.IAuthenticationStatus> authenticationStatus;
        private readonly ohLog.ILog log;
        private readonly Watchable<IEnumerable<IAssociatedLocalDevice>> watchableDevices;

        private bool disposed;
        private bool subscribed;
        private IDisposable devicesWatcher;

        /// <summary>
        /// Shared entries keyed by ProductId or SerialNumber; whenever productsLookup or
        /// devicesLookup holds a key, this dictionary holds it too, which GetOrCreate asserts when
        /// it creates an entry.
        /// </summary>
        private readonly IDictionary<string, AssociatedLocalDevice> combinedLookup; 
        private readonly IDictionary<string, IProxyProduct> productsLookup;
        private readonly IDictionary<string, IAssociatedDevice> devicesLookup;

        public AssociatedDevicesWatcher(
            IWatchableThread thread, 
            IWatchableUnordered<IProxyProduct> productsWatchable, 
            IWatchable<IEnumerable<IAssociatedDevice>> associatedDevices,
            IWatchable<JalleNex.Authentication.IAuthenticationStatus> authenticationStatus, 
            ohLog.ILog log)
        {
            this.thread = thread;
            this.productsWatchable = productsWatchable;
            this.associatedDevices = associatedDevices;
            this.authenticationStatus = authenticationStatus;
            this.log = log;

            // Starts as an empty sequence, so watchers see an empty list until the scheduled
            // subscription delivers data.
            this.watchableDevices = new Watchable<IEnumerable<IAssociatedLocalDevice>>(thread, "WatchableDevices", Enumerable.Empty<IAssociatedLocalDevice>());
            
            this.productsLookup = new Dictionary<string, IProxyProduct>();
            this.devicesLookup = new Dictionary<string, IAssociatedDevice>();
            this.combinedLookup = new Dictionary<string, AssociatedLocalDevice>();

            // Subscription is deferred to the thread, so Dispose can run before it; Subscribe
            // checks disposed for that case.
            thread.Schedule(Subscribe);
        }

        private void Subscribe()
        {
            thread.Assert();

            if (disposed) 
                return;

            // Records that watchers were attached, so Unsubscribe only detaches what Subscribe
            // actually added.
            subscribed = true;

            productsWatchable.AddWatcher(this);
            // Each callback passes the full current list, and the differences are found by serial
            // number against devicesLookup. Example: if the lookup holds serials A and B and the
            // new list holds B and C, then C is added, A is removed and B is updated in place.
            devicesWatcher = associatedDevices.CreateWatcher(values =>
            {
                // find added ones, should normally be only one.
                var addedSerials = values.Select(v => v.SerialNumber).Except(devicesLookup.Values.Select(v => v.SerialNumber));
                var removedSerials = devicesLookup.Values.Select(v => v.SerialNumber).Except(values.Select(v => v.SerialNumber));

                // ToList fixes both sets before the loops change devicesLookup; the lazy Except
                // queries read devicesLookup, so evaluating them after the removals would give
                // different results.
                var added = values.Where(v => addedSerials.Contains(v.SerialNumber)).ToList();
                var removed = devicesLookup.Values.Where(v => removedSerials.Contains(v.SerialNumber)).ToList();
               
                foreach (var device in removed)
                {
                    AssociatedDeviceRemoved(device);
                }

                foreach (var device in added)
                {
                    AssociatedDeviceAdded(device);
                }

                // update any in place.
                foreach (var device in values.Except(removed.Concat(added)))
                {
                    var key = GetKey(device);

                    GetOrCreate(key).AssociatedDevice = device;
                }

                // Publishes again so that in-place updates are visible even when nothing was added
                // or removed.
                this.watchableDevices.Update(combinedLookup.Values.ToArray());
            }, SourceLocation.New());
        }

        private void Unsubscribe()
        {
            thread.Assert();

            // Without this guard, a Dispose that ran before the scheduled Subscribe would detach
            // watchers that were never attached, and devicesWatcher would still be null.
            if (subscribed)
            {
                productsWatchable.RemoveWatcher(this);
                devicesWatcher.Dispose();
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tears down on the thread, and the assert trips on a second call. Products and cloud
        /// devices are removed through the same paths as normal removal, so each entry is disposed
        /// when its last side goes. The asserts then check that all three dictionaries are empty.
        /// ToArray copies the values because each removal changes the dictionary being looped over.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                thread.Execute(() =>
                {
                    Do.Assert(!disposed);

                    disposed = true;

                    Unsubscribe();

                    foreach (var value in productsLookup.Values.ToArray())
                    {
                        ProductRemoved(value);
                    }

                    foreach (var value in devicesLookup.Values.ToArray())
                    {
                        AssociatedDeviceRemoved(value);
                    }

                    Do.Assert(productsLookup.Count() == 0);
                    Do.Assert(devicesLookup.Count() == 0);
                    Do.Assert(combinedLookup.Count() == 0);

                    this.watchableDevices.Dispose();
                });
            }
        }

        public IWatchable<IEnumerable<IAssociatedLocalDevice>> Devices
        {
            get { return watchableDevices; }
        }

        /// <summary>
        /// Products that carry ZoneSender or ZoneReceiver, and products with no ProductId, are
        /// logged and skipped. A product whose key is already known is removed first so that
        /// ProductAdded's assertions hold. If no cloud device shares that key, the removal disposes
        /// the old entry and a new one is created.
        /// </summary>
        public void UnorderedAdd(IProxyProduct aItem)
        {
            // ignore kustom input or output devices.
            if (aItem.Attributes.Contains("ZoneSender") || aItem.Attributes.Contains("ZoneReceiver"))
            {
                log.With("AssociatedDevicesWatcher", "UnorderedAdd").Write("Ignoring  " + aItem.Device.Udn + " - kustom input or output device.");
                return;
            }

            if (!string.IsNullOrEmpty(aItem.ProductId))
            {
                var key = GetKey(aItem);

                // remove if already added.
                if (productsLookup.ContainsKey(key))
                {
                    // remove first.
                    ProductRemoved(productsLookup[key]);
                }

                ProductAdded(aItem);
            }
            else
            {
                log.With("AssociatedDevicesWatcher", "UnorderedAdd").Write("Ignoring  " + aItem.Device.Udn + " - no product id present.");
            }
        }

        public void UnorderedClose()
        {
            // nothing to do here.
        }

        public void UnorderedInitialised()
        {
            // nothing to do here.
        }

        public void UnorderedOpen()
        {
            // nothing to do here.
        }

        /// <summary>
        /// Applies the same filters as UnorderedAdd. Keys that were never added are ignored, so
        /// removing a product that was skipped earlier does nothing.
        /// </summary>
        public void UnorderedRemove(IProxyProduct aItem)
        {
            // ignore kustom input or output devices.
            if (aItem.Attributes.Contains("ZoneSender") || aItem.Attributes.Contains("ZoneReceiver"))
            {
                log.With("AssociatedDevicesWatcher", "UnorderedRemove").Write("Ignoring  " + aItem.Device.Udn + " - kustom input or output device.");
                return;
            }

            if (!string.IsNullOrEmpty(aItem.ProductId))
            {
                var key = GetKey(aItem);

                // only dispose if product exists.
                if (productsLookup.ContainsKey(key))
                {
                    ProductRemoved(aItem);
                }
            }
            else
            {
                log.With("AssociatedDevicesWatcher", "UnorderedRemove").Write("Ignoring  " + aItem.Device.Udn + " - no product id present.");
            }
        }

        /// <summary>
        /// Attaches the product to an existing entry, for example one already created by a cloud
        /// device with the same serial, or to a new entry, and then publishes.
        /// </summary>
        private void ProductAdded(IProxyProduct value)
        {
            var key = GetKey(value);

            Do.Assert(!productsLookup.ContainsKey(key));

            var combined = GetOrCreate(key);

            Do.Assert(combined.Product == null);

            combined.Product = value;

            productsLookup[key] = value;

            this.watchableDevices.Update(combinedLookup.Values.ToArray());
        }

        /// <summary>
        /// Detaches the product and disposes the entry only when no cloud device still backs it.
        /// When the entry stays, the list is not republished; the entry reports NotPresent through
        /// its own AssociationState instead.
        /// </summary>
        private void ProductRemoved(IProxyProduct value)
        {
            var key = GetKey(value);

            Do.Assert(productsLookup.ContainsKey(key));
            Do.Assert(combinedLookup.ContainsKey(key));

            var combined = combinedLookup[key];

            combined.Product = null;
   
            if (combined.AssociatedDevice == null)
            {
                Remove(key, combined);
            }

            productsLookup.Remove(key);
        }

        /// <summary>
        /// A serial that is already known is ignored, so a duplicate in one snapshot leaves the
        /// first object in place.
        /// </summary>
        private void AssociatedDeviceAdded(IAssociatedDevice value)
        {
            var key = GetKey(value);

            if (!devicesLookup.ContainsKey(key))
            {
                var combined = GetOrCreate(key);

                Do.Assert(combined.AssociatedDevice == null);

                combined.AssociatedDevice = value;

                devicesLookup[key] = value;

                this.watchableDevices.Update(combinedLookup.Values.ToArray());
            }
        }

        /// <summary>
        /// Mirrors ProductRemoved: the entry survives while a product still backs it.
        /// </summary>
        private void AssociatedDeviceRemoved(IAssociatedDevice value)
        {
            var key = GetKey(value);

            Do.Assert(devicesLookup.ContainsKey(key));
            Do.Assert(combinedLookup.ContainsKey(key));

            var combined = combinedLookup[key];

            combined.AssociatedDevice = null;

            if (combined.Product == null)
            {
                Remove(key, combined);
            }

            devicesLookup.Remove(key);
        }

        private string GetKey(IAssociatedDevice device)
        {
            return device.SerialNumber;
        }

        private string GetKey(IProxyProduct product)
        {
            return product.ProductId;
        }

        /// <summary>
        /// Publishes the list without the entry before disposing the entry, so a fresh snapshot
        /// never contains a disposed entry.
        /// </summary>
        private void Remove(string key, AssociatedLocalDevice value)
        {
            combinedLookup.Remove(key);
            this.watchableDevices.Update(combinedLookup.Values.ToArray());
            value.Dispose();
        }
        
        private AssociatedLocalDevice GetOrCreate(string key)
        {
            if (combinedLookup.ContainsKey(key))
            {
                return combinedLookup[key];
            }

            // A new entry is only valid for a key that neither side has yet; otherwise an existing
            // side would have no entry.
            Do.Assert(!productsLookup.ContainsKey(key) && !devicesLookup.ContainsKey(key));

            var value = new AssociatedLocalDevice(thread, authenticationStatus, log);
            combinedLookup.Add(key, value);

            return value;
        }
    }
}
