/*
 * Maintains the account's associated devices from websocket push messages instead of polling. Text
 * frames are decoded as UTF-8 and parsed by the message factory, then handled on the watchable
 * thread. A hello message triggers a full fetch, an association message adds a device and a
 * disassociation message removes one, and each change publishes an array snapshot to the Devices
 * watchable. The device service exists only while logged in. A full fetch requested while it is
 * absent is recorded in a pending flag and runs when the status watcher next sees a login. The
 * devices list is changed only inside callbacks scheduled on the watchable thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Os.App.WebSockets;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.JalleNex.DataObjects;
using CyreTro.Os.JalleNex.Services;
using CyreTro.Os.JalleNex.Socket;

namespace CyreTro.Os.JalleNex.DeviceAssociation
{
    public class AssociatedDevicesSocketListener : IAssociatedDevicesListener, IDisposable
    {
        /// <summary>
        /// Matched against the parsed message Type in HandleMessage's switch; any other type is
        /// ignored.
        /// </summary>
        internal const string kHelloMessage = "JALLENEX_WEBSOCKET_HELLO";
        internal const string kDeviceAssociatedMessage = "account/DEVICE_ASSOCIATED";
        internal const string kDeviceDisassociatedMessage = "account/DEVICE_DISASSOCIATED";

        private readonly Watchable<IEnumerable<IAssociatedDevice>> watchableDevices;
        private readonly ISocketMessageFactory messageFactory;
        private readonly IWatchableThread thread;
        private readonly IJalleNexAuthentication jalleNexAuthentication;
        private readonly ohLog.ILog log;
        private readonly IDisposable messageSubscription;
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly IDisposable statusWatcher;

        /// <summary>
        /// Working copy of the device set. The watchable starts with this list itself, while later
        /// updates publish ToArray snapshots.
        /// </summary>
        private readonly List<IAssociatedDevice> devices = new List<IAssociatedDevice>();
        /// <summary>
        /// Set by Dispose and checked in scheduled callbacks, so messages queued before disposal do
        /// nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Null whenever logged out, which makes fetches pending and makes disassociation fail.
        /// </summary>
        private IDevices devicesApi;
        /// <summary>
        /// Records a fetch that was requested while no device service existed; it is cleared once a
        /// fetch actually starts.
        /// </summary>
        private bool pendingGetLatestDevices = false;

        public AssociatedDevicesSocketListener(
            IWatchableThread thread,
            IHttpClientFactory httpClientFactory,
            IJalleNexAuthentication jalleNex,
            ISocketMessageFactory messageFactory,
            IObservable<WebSocketMessage> messages,
            ohLog.ILog log)
        {
            this.thread = thread;
            httpClient = httpClientFactory.CreateClient();
            jalleNexAuthentication = jalleNex;

            this.messageFactory = messageFactory;
            this.log = log.With("AssociatedDevicesSocketListener", "AssociatedDevicesSocketListener");

            watchableDevices = new Watchable<IEnumerable<IAssociatedDevice>>(this.thread, "AssociatedDevices", devices);
            messageSubscription = messages.Subscribe(HandleMessage);

            statusWatcher = jalleNexAuthentication.Status.CreateWatcher(s =>
            {
                if (s.IsLoggedIn)
                {
                    // Rebuilt on every logged-in status so the current bearer token is used;
                    // unlike the poller, no base URL is passed.
                    devicesApi = CreateDeviceService(new ServiceConfiguration(httpClient, jalleNexAuthentication.Status.Value.BearerToken));
                    // Runs a deferred fetch, for example one from a hello message that arrived
                    // before login completed.
                    if (pendingGetLatestDevices)
                    {
                        GetLatestDevices();
                    }
                }
                else
                {
                    devicesApi = null;
                }
            });
        }

        /// <summary>
        /// Parsing happens on the caller's thread, but device state is touched only inside the
        /// scheduled callback.
        /// </summary>
        private void HandleMessage(WebSocketMessage msg)
        {
            if (msg == null)
            {
                log.Write("Null message received from websocket : ignoring");
                return;
            }

            if (msg.MessageType != EWebSocketMessageType.Text)
            {
                log.Write("non text-type message received from websocket : ignoring");
                return;
            }

            try
            {
                // A decoding or parsing failure here falls into the catch below, and the message
                // is logged and dropped.
                var utf8 = Encoding.UTF8.GetString(msg.Message, 0, msg.Message.Length);
                var socketMessage = messageFactory.Create(utf8);

                thread.Schedule(() =>
                {
                    if (disposed)
                    {
                        return;
                    }

                    switch (socketMessage.Type)
                    {
                        case kHelloMessage:
                            // If we successfully connect to websocket, need to do an update
                            // in case we missed any messages
                            GetLatestDevices();
                            break;

                        case kDeviceAssociatedMessage:
                            var added = new AssociatedDeviceWrapper(socketMessage, DisassociateDevice);

                            // A device needs both a serial number and an Id. If either is missing,
                            // the list is refetched in full instead of storing an incomplete
                            // entry.
                            if (!string.IsNullOrEmpty(added.SerialNumber) && !string.IsNullOrEmpty(added.Id))
                            {
                                if (devices.Any(d => d.Id == added.Id))
                                {
                                    // already got this device - messages may appear twice
                                    break;
                                }
                                devices.Add(added);
                                // Publishes a fresh array, so observers never hold the list that
                                // is being mutated.
                                watchableDevices.Update(devices.ToArray());
                            }
                            else
                            {
                                GetLatestDevices();
                            }
                            break;

                        case kDeviceDisassociatedMessage:
                            // Only the Id of this wrapper is used for the lookup. If no device
                            // matches, nothing is published.
                            var removed = new AssociatedDeviceWrapper(socketMessage, DisassociateDevice);
                            // SingleOrDefault expects at most one entry per Id, which the
                            // duplicate check on add keeps for pushed devices.
                            var existingDevice = devices.SingleOrDefault(d => d.Id == removed.Id);
                            if (existingDevice != null)
                            {
                                devices.Remove(existingDevice);
                                watchableDevices.Update(devices.ToArray());
                            }
                            break;
                    }
                });
            }
            catch (Exception e)
            {
                // The message is decoded again only for the log. If that fails too, a placeholder
                // is logged instead.
                string msgContent = "";
                try
                {
                    msgContent = Encoding.UTF8.GetString(msg.Message, 0, msg.Message.Length);
                }
                catch
                {
                    msgContent = "<<non-UTF8 string>>";
                }
                log.Write($"Error parsing socket message: {e}, {msgContent}, {msg.MessageType}");
            }
        }

        /// <summary>
        /// Every wrapper is handed this method, so disassociation uses the service current at call
        /// time, not the one that existed when the device was added.
        /// </summary>
        private Task DisassociateDevice(string serialNumber)
        {
            if (devicesApi == null)
            {
                // Lost access to the api, so the request cannot be made
                return Task.Run(() =>
                {
                    throw new Exception($"Cannot disassociate device {serialNumber} as API no longer subscribed");
                });
            }

            return devicesApi?.DeleteDevicesAsync(Category2.Ds, serialNumber);
        }

        private void GetLatestDevices()
        {
            if (devicesApi == null)
            {
                pendingGetLatestDevices = true;
                return;
            }

            // Cleared before the request starts, so a later login does not repeat this fetch.
            pendingGetLatestDevices = false;
            devicesApi.GetAsync(CancellationToken.None).ContinueWith(t =>
            {
                thread.Schedule(() =>
                {
                    if (!t.IsFaulted && !t.IsCanceled)
                    {
                        var newDevices = t.Result;

                        // Compares only the Ids, in order. For example, [a, b] against [b, a]
                        // counts as a change and republishes, while the same Ids in the same order
                        // skip the update even if names differ.
                        if (!devices.Select(d => d.Id).SequenceEqual(newDevices.Select(d => d.Id)))
                        {
                            devices.Clear();
                            devices.AddRange(newDevices.Select(d => new AssociatedDeviceWrapper(d, DisassociateDevice)));
                            watchableDevices.Update(devices.ToArray());
                        }
                    }
                    else
                    {
                        if (t.IsFaulted)
                        {
                            log.Write(t.Exception.GetBaseException().ToString());
                            // Only a token error asks for renewal; a new logged-in status then
                            // rebuilds devicesApi in the watcher above.
                            if (t.Exception.GetBaseException() is InvalidTokenException)
                            {
                                jalleNexAuthentication.TryRenewToken();
                            }
                        }
                        else
                        {
                            log.Write($"GetLatestDevices() task cancelled");
                        }
                    }
                });
            });
        }

        // Test injection point
        protected virtual IDevices CreateDeviceService(ServiceConfiguration configuration)
        {
            return new Devices(configuration);
        }

        public IWatchable<IEnumerable<IAssociatedDevice>> Devices
        {
            get
            {
                return watchableDevices;
            }
        }

        /// <summary>
        /// Intentionally empty: in this listener, updates arrive through the socket rather than on
        /// demand.
        /// </summary>
        public void CheckNow()
        {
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
            if (disposing)
            {
                // Set before anything is released, so callbacks already queued on the thread
                // return early.
                disposed = true;
                statusWatcher.Dispose();
                httpClient.Dispose();
                messageSubscription.Dispose();
                watchableDevices.Dispose();
            }
        }

        /// <summary>
        /// Holds a snapshot of the device fields, built either from a fetched AssociatedDevice or
        /// from a socket message's Meta.
        /// </summary>
        private class AssociatedDeviceWrapper : IAssociatedDevice
        {
            private readonly Func<string, Task> disassociateDevice;

            public AssociatedDeviceWrapper(AssociatedDevice device, Func<string, Task> disassociateDevice)
            {
                this.disassociateDevice = disassociateDevice;

                Id = device.Id;
                SerialNumber = device.SerialNumber;
                Name = device.Name;
                ModelName = device.Model;
            }

            /// <summary>
            /// deviceId and serialNumber are read directly and may be null. The optional name and
            /// modelName fall back to empty strings when absent.
            /// </summary>
            public AssociatedDeviceWrapper(ISocketMessage socketMessage, Func<string, Task> disassociateDevice)
            {
                this.disassociateDevice = disassociateDevice;

                Id = socketMessage.Meta.Value<string>("deviceId");
                SerialNumber = socketMessage.Meta.Value<string>("serialNumber");
                if (socketMessage.Meta.TryGetValue("name", out JToken name))
                {
                    Name = name.Value<string>();
                }
                else
                {
                    Name = string.Empty;
                }
                if (socketMessage.Meta.TryGetValue("modelName", out JToken modelName))
                {
                    ModelName = modelName.Value<string>();
                }
                else
                {
                    ModelName = string.Empty;
                }
            }

            public string Id { get; private set; }
            public string SerialNumber { get; private set; }
            public string Name { get; private set; }
            public string ModelName { get; private set; }
            public string ManufacturerName
            {
                get
                {
                    return "Peldevio Products Ltd";
                }
            }

            /// <summary>
            /// Never assigned, so it is always null.
            /// </summary>
            public string ProductImageUri { get; private set; }

            public Task Disassociate()
            {
                // Delegates to the listener's DisassociateDevice with this device's serial number.
                return disassociateDevice.Invoke(SerialNumber);
            }
        }
    }
}
