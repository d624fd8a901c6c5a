/*
 * Keeps an observable list of the devices associated with the signed-in account by polling the
 * device service on a timer. The constructor watches the authentication status, and every status
 * change disposes any running poller. If the new status is logged in, a fresh poller starts whose
 * poll function fetches devices with that status's bearer token and the given base URI. Each
 * result is handed back to the watchable thread, and there it updates the Devices watchable, or it
 * is logged and may trigger a token renewal. CheckNow forwards to the current poller, and Dispose
 * releases the client, watcher, watchable and poller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.JalleNex.DataObjects;
using CyreTro.Os.JalleNex.Services;

namespace CyreTro.Os.JalleNex.DeviceAssociation
{
    public class AssociatedDevicesPoller : IAssociatedDevicesListener, IDisposable
    {
        /// <summary>
        /// Poll period in milliseconds: 30000 becomes a 30-second TimeSpan in CreatePoller.
        /// </summary>
        private static readonly int kTimespan = 30000;

        /// <summary>
        /// Created once per instance and shared by every device service built for a poll.
        /// </summary>
        private readonly System.Net.Http.HttpClient httpClient;
        /// <summary>
        /// Starts as an empty sequence, so observers see no devices until the first successful
        /// poll.
        /// </summary>
        private readonly Watchable<IEnumerable<IAssociatedDevice>> watchableDevices;
        private readonly IDisposable statusWatcher;

        /// <summary>
        /// Replaced on each authentication status change and null while logged out.
        /// </summary>
        private IPoller poller;

        public AssociatedDevicesPoller(IWatchableThread thread, IHttpClientFactory httpClientFactory, IJalleNexAuthentication jalleNex, string baseUri,
            ohLog.ILog log)
        {
            httpClient = httpClientFactory.CreateClient();
            watchableDevices = new Watchable<IEnumerable<IAssociatedDevice>>(thread, "AssociatedDevices", Enumerable.Empty<IAssociatedDevice>());

            statusWatcher = jalleNex.Status.CreateWatcher(s =>
            {
                // The old poller is disposed first so that two pollers never run at once when the
                // status changes while already logged in.
                poller?.Dispose();
                poller = null;
                if (s.IsLoggedIn)
                {
                    poller = CreatePoller(ct =>
                    {
                        // A new device service is built on every poll, using the token captured
                        // from the status that started this poller.
                        var devices = CreateDeviceService(new ServiceConfiguration(httpClient, s.BearerToken,
                            baseUri));
                        return devices.GetAsync(ct).ContinueWith(t =>
                        {
                            thread.Schedule(() =>
                            {
                                // A cancelled token or a cancelled fetch drops the result, so an
                                // outdated poll never overwrites the list.
                                if (ct.IsCancellationRequested || t.IsCanceled)
                                {
                                    return;
                                }
                                if (t.IsFaulted)
                                {
                                    log.With("AssociatedDevicesPoller", "CreatePoller").Write($"Error {t.Exception.GetBaseException()}");
                                    // Only a token error asks for renewal; ServiceBase throws
                                    // InvalidTokenException when the bearer token is null or
                                    // empty. Other faults are only logged, and the list keeps its
                                    // previous value.
                                    if (t.Exception.GetBaseException() is InvalidTokenException)
                                    {
                                        jalleNex.TryRenewToken();
                                    }
                                    return;
                                }
                                // Each device is wrapped with the service instance that fetched
                                // it, so a later Disassociate uses that poll's token.
                                watchableDevices.Update(t.Result.Select(d => new AssociatedDeviceWrapper(d, devices)).ToList());
                            });
                        });
                    });
                    // The poller is assigned before it starts, so CheckNow and Dispose can reach
                    // it.
                    poller.Start();
                }
            });
        }

        // Test injection point
        protected virtual IDevices CreateDeviceService(ServiceConfiguration configuration)
        {
            return new Devices(configuration);
        }

        // Test injection point
        protected virtual IPoller CreatePoller(Func<CancellationToken, Task> pollFn)
        {
            return new Poller(TimeSpan.FromMilliseconds(kTimespan), a => new SafeTimer(a), pollFn);
        }

        public void CheckNow()
        {
            // Does nothing while logged out, because no poller exists then.
            poller?.Check();
        }

        public IWatchable<IEnumerable<IAssociatedDevice>> Devices
        {
            get
            {
                return watchableDevices;
            }
        }

        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SuppressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released.
            if (disposing)
            {
                // Dispose managed resources.
                httpClient.Dispose();
                statusWatcher.Dispose();
                watchableDevices.Dispose();
                poller?.Dispose();
                poller = null;
            }
        }

        /// <summary>
        /// Adapts a fetched AssociatedDevice to IAssociatedDevice by reading its fields on demand,
        /// and keeps the service needed to remove it.
        /// </summary>
        private class AssociatedDeviceWrapper : IAssociatedDevice
        {
            private readonly AssociatedDevice wrapped;
            private readonly IDevices devicesApi;

            public AssociatedDeviceWrapper(AssociatedDevice wrapped, IDevices devicesApi)
            {
                this.wrapped = wrapped;
                this.devicesApi = devicesApi;
            }

            public string Id
            {
                get
                {
                    return wrapped.Id;
                }
            }

            public string SerialNumber
            {
                get
                {
                    return wrapped.SerialNumber;
                }
            }

            public string Name
            {
                get
                {
                    return wrapped.Name;
                }
            }

            public string ModelName
            {
                get
                {
                    return wrapped.Model;
                }
            }

            public string ManufacturerName
            {
                get
                {
                    // The same fixed manufacturer string is returned for every device.
                    return "Peldevio Products Ltd";
                }
            }

            public string ProductImageUri
            {
                get
                {
                    // No product image is offered.
                    return null;
                }
            }

            public Task Disassociate()
            {
                // Removes by serial number under Category2.Ds and returns the task unobserved, so
                // the caller must handle any failure.
                return devicesApi.DeleteDevicesAsync(Category2.Ds, SerialNumber);
            }
        }
    }
}
