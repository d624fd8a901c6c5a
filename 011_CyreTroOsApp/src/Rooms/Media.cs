/*
 * Keeps a name-ordered list of media endpoint proxies, one for each device the network reports,
 * and publishes which of them matches a chosen local id. On the network's thread, the constructor
 * subscribes this object to the network's device collection. Each added device has its proxy
 * created asynchronously, and only when that proxy arrives does it enter iLookup and iEndpoints.
 * SetLocal and Dispose are moved onto that thread with Execute. Every change to the list re-runs
 * UpdateLocal, so MusicEndpoint follows the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyreTro.Os.App
{
    /// <summary>
    /// The media endpoints of the network's media servers, by name, and the local one.
    /// </summary>
    public class StandardMedia : IStandardMedia, IUnorderedWatcher<IDevice>
    {
        private readonly ITopologyNetwork iNetwork;
        /// <summary>
        /// Holds only proxies that have arrived, sorted by endpoint name; UpdateLocal searches this
        /// list, so a device whose proxy is still being created cannot yet be the local endpoint.
        /// </summary>
        private readonly WatchableOrdered<IProxyMediaEndpoint> iEndpoints;
        private readonly Watchable<IMusicEndpoint> iMusicEndpoint;
        /// <summary>
        /// Lets UnorderedRemove find the proxy to drop from iEndpoints and dispose; a device gets
        /// an entry only once its proxy has arrived.
        /// </summary>
        private readonly Dictionary<IDevice, IProxyMediaEndpoint> iLookup = new Dictionary<IDevice, IProxyMediaEndpoint>();
        /// <summary>
        /// One entry per device whose proxy creation is in flight; the token it registers is handed
        /// to Create in UnorderedAdd.
        /// </summary>
        private readonly CancellationTokenTracker<IDevice> iPending = new CancellationTokenTracker<IDevice>();
        private IWatchableUnordered<IDevice> iDevices;
        private string iLocal;

        public StandardMedia(ITopologyNetwork aNetwork, ohLog.ILog aLog)
        {
            iNetwork = aNetwork;
            iEndpoints = new WatchableOrdered<IProxyMediaEndpoint>(aNetwork);
            // Starts as a disabled value that wraps no endpoint, so readers never get a null
            // MusicEndpoint value.
            iMusicEndpoint = new Watchable<IMusicEndpoint>(aNetwork, "MusicEndpoint", new LocalEndpoint(null));
            aNetwork.Execute(() =>
            {
                iDevices = aNetwork.Create<IProxyMediaEndpoint>();
                iDevices.AddWatcher(this);
            });
        }

        public IWatchable<IMusicEndpoint> MusicEndpoint { get { return iMusicEndpoint; } }

        public IWatchableOrdered<IProxyMediaEndpoint> MusicEndpoints { get { return iEndpoints; } }

        public void SetLocal(string aId)
        {
            iNetwork.Execute(() =>
            {
                iLocal = aId;
                UpdateLocal();
            });
        }

        private void UpdateLocal()
        {
            // Matches by Id against iLocal; with no match, endpoint is null and the published
            // value is disabled.
            var endpoint = iEndpoints.Values.FirstOrDefault(e => e.Id == iLocal);
            // Compares references, so a new value is published only when the matching proxy
            // changes; for example, adding an unrelated endpoint leaves MusicEndpoint as it was.
            if (endpoint != iMusicEndpoint.Value.Endpoint)
            {
                iMusicEndpoint.Update(new LocalEndpoint(endpoint));
            }
        }

        public void UnorderedOpen()
        {
        }

        public void UnorderedInitialised()
        {
        }

        public void UnorderedClose()
        {
        }

        public void UnorderedAdd(IDevice aItem)
        {
            aItem.Create<IProxyMediaEndpoint>(endpoint =>
            {
                // The creation has finished, so the device is taken out of iPending before its
                // proxy is stored.
                iPending.TryRemove(aItem, true);
                iLookup.Add(aItem, endpoint);
                iEndpoints.AddByName(endpoint, e => e.Name);
                UpdateLocal();
            }, iPending.Register(aItem));
        }

        public void UnorderedRemove(IDevice aItem)
        {
            // Takes the device out of iPending first; if its proxy had not arrived yet, iLookup
            // has no entry and nothing else happens.
            iPending.TryRemove(aItem, true);
            IProxyMediaEndpoint endpoint;
            if (iLookup.TryGetValue(aItem, out endpoint))
            {
                iLookup.Remove(aItem);
                iEndpoints.Remove(endpoint);
                UpdateLocal();
                // Disposed last, after it has left iEndpoints and UpdateLocal has stopped
                // publishing it as local.
                endpoint.Dispose();
            }
        }

        public void Dispose()
        {
            iNetwork.Execute(() =>
            {
                // Stops device callbacks first, so no add or remove can touch the collections
                // being cleared below.
                iDevices.RemoveWatcher(this);
                iPending.Dispose();
                foreach (var endpoint in iLookup.Values)
                {
                    endpoint.Dispose();
                }
                iLookup.Clear();
                iEndpoints.Dispose();
                iMusicEndpoint.Dispose();
            });
        }

        private class LocalEndpoint : IMusicEndpoint
        {
            public LocalEndpoint(IProxyMediaEndpoint aEndpoint)
            {
                Endpoint = aEndpoint;
            }

            /// <summary>
            /// True only when a proxy matched the local id.
            /// </summary>
            public bool Enabled { get { return Endpoint != null; } }

            public IProxyMediaEndpoint Endpoint { get; }
        }
    }
}
