// Stand-in for the topology layers of CyreTro.Os, each built on the one before: 1 the products on
// the network, 2 a group per product (its sources, the one playing, standby), 3 the group's sender,
// 4 the groups by room name, 5 each room's sources and standby, 6 the rooms that have a source to
// play. (The parser of a product's source list, SourceXmlParser, is in 011 src/Devices.)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CyreTro.Os.App;
using ohLog;

namespace CyreTro.Os
{
    /// <summary>
    /// Calls aAdd and aRemove for each item of a collection as it comes and goes.
    /// </summary>
    internal class UnorderedMap<T> : IUnorderedWatcher<T>, IDisposable
    {
        private readonly IWatchableUnordered<T> iCollection;
        private readonly Action<T> iAdd;
        private readonly Action<T> iRemove;
        private readonly List<T> iItems = new List<T>();

        public UnorderedMap(IWatchableUnordered<T> aCollection, Action<T> aAdd, Action<T> aRemove)
        {
            iCollection = aCollection;
            iAdd = aAdd;
            iRemove = aRemove;
            aCollection.Execute(() => aCollection.AddWatcher(this));
        }

        public void UnorderedOpen() { }
        public void UnorderedInitialised() { }
        public void UnorderedClose() { }

        public void UnorderedAdd(T aItem)
        {
            iItems.Add(aItem);
            iAdd(aItem);
        }

        public void UnorderedRemove(T aItem)
        {
            iItems.Remove(aItem);
            iRemove(aItem);
        }

        public void Dispose()
        {
            iCollection.Execute(() =>
            {
                iCollection.RemoveWatcher(this);
                foreach (var item in iItems.ToArray())
                {
                    UnorderedRemove(item);
                }
            });
        }
    }

    /// <summary>
    /// Makes an item of each device of a collection (aCreate calls back with it once made, unless
    /// the token is cancelled first) and lists it in Values; a device that goes cancels its item's
    /// making or removes and disposes its item.
    /// </summary>
    internal class DeviceMap<T> : IDisposable where T : class, IDisposable
    {
        private readonly WatchableUnordered<T> iValues;
        private readonly Dictionary<IDevice, T> iLookup = new Dictionary<IDevice, T>();
        private readonly CancellationTokenTracker<IDevice> iPending = new CancellationTokenTracker<IDevice>();
        private readonly UnorderedMap<IDevice> iDevices;

        public DeviceMap(IWatchableThread aThread, IWatchableUnordered<IDevice> aDevices, Action<IDevice, CancellationToken, Action<T>> aCreate)
        {
            iValues = new WatchableUnordered<T>(aThread);
            iDevices = new UnorderedMap<IDevice>(aDevices, d => aCreate(d, iPending.Register(d), v =>
            {
                iPending.TryRemove(d, true);
                iLookup.Add(d, v);
                iValues.Add(v);
            }), d =>
            {
                iPending.TryRemove(d, true);
                T value;
                if (iLookup.TryGetValue(d, out value))
                {
                    iLookup.Remove(d);
                    iValues.Remove(value);
                    value.Dispose();
                }
            });
        }

        public IWatchableUnordered<T> Values { get { return iValues; } }

        public void Dispose()
        {
            iDevices.Dispose();
            iPending.Dispose();
            iValues.Dispose();
        }
    }

    /// <summary>
    /// The product proxy of each player on the network.
    /// </summary>
    public class Topology1 : IDisposable
    {
        private readonly DeviceMap<IProxyProduct> iProducts;

        public Topology1(ITopologyNetwork aNetwork, ILog aLog)
        {
            Network = aNetwork;
            IWatchableUnordered<IDevice> devices = null;
            aNetwork.Execute(() => devices = aNetwork.Create<IProxyProduct>());
            iProducts = new DeviceMap<IProxyProduct>(aNetwork, devices, (d, t, made) => d.Create<IProxyProduct>(made, t));
        }

        internal ITopologyNetwork Network { get; }

        public IWatchableUnordered<IProxyProduct> Products { get { return iProducts.Values; } }

        public void Dispose()
        {
            iProducts.Dispose();
        }
    }

    internal class TopologySender : ITopologySender
    {
        public TopologySender(bool aEnabled, IDevice aDevice)
        {
            Enabled = aEnabled;
            Device = aDevice;
        }

        public bool Enabled { get; }
        public IDevice Device { get; }
    }

    internal class TopologySource : ITopologySource
    {
        public TopologySource(ITopology2Source aSource, TopologyGroup aGroup)
        {
            Index = aSource.Index;
            Name = aSource.Name;
            SystemName = aSource.SystemName;
            Type = aSource.Type;
            Visible = aSource.Visible;
            Group = aGroup;
        }

        public uint Index { get; }
        public string Name { get; }
        public string SystemName { get; }
        public string Type { get; }
        public bool Visible { get; }
        public ITopologyGroup Group { get; }
        public IDevice Device { get { return Group.Device; } }
    }

    internal class TopologyGroup : ITopologyGroup, IDisposable
    {
        private readonly IProxyProduct iProduct;
        private readonly Watchable<IEnumerable<ITopologySource>> iSources;
        private readonly Watchable<ITopologySource> iSource;
        private IDisposable iSourceXmlWatcher;
        private IDisposable iSourceIndexWatcher;
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();

        public TopologyGroup(IWatchableThread aThread, IProxyProduct aProduct)
        {
            iProduct = aProduct;
            Sender = new Watchable<ITopologySender>(aThread, "Sender", new TopologySender(false, null));
            iSources = new Watchable<IEnumerable<ITopologySource>>(aThread, "Sources", new ITopologySource[0]);
            iSource = new Watchable<ITopologySource>(aThread, "Source", null);
            Action watchSources = () =>
            {
                iSourceXmlWatcher = aProduct.SourceXml.CreateWatcher(xml =>
                {
                    iSources.Update(new SourceXmlParser().ParseSourceXml(xml, aProduct.Name.Value).Select(s => new TopologySource(s, this)).ToList());
                    UpdateSource();
                });
                iSourceIndexWatcher = aProduct.SourceIndex.CreateWatcher(i => UpdateSource());
            };
            if (HasCredentialsService)
            {
                Device.Create<IProxyCredentials>(p => CredentialsService = p, iCancellation.Token);
            }
            if (HasOAuthService)
            {
                Device.Create<IProxyOAuth>(p => OAuthService = p, iCancellation.Token);
            }
            if (HasCredentialsService || HasOAuthService)
            {
                // The sources come once the proxies above are made (the same thread, in order), so
                // whoever finds the group's sources also finds its credentials and OAuth services.
                aThread.Schedule(() => { if (!iCancellation.IsCancellationRequested) watchSources(); });
            }
            else
            {
                watchSources();
            }
        }

        private void UpdateSource()
        {
            iSource.Update(iSources.Value.ElementAtOrDefault((int)iProduct.SourceIndex.Value));
        }

        public string Name { get { return iProduct.Name.Value; } }
        public IWatchable<string> Room { get { return iProduct.Room; } }
        public IDevice Device { get { return iProduct.Device; } }
        public IEnumerable<string> Attributes { get { return iProduct.Attributes; } }
        public bool HasTransport { get { return Attributes.Contains("Transport"); } }
        public IWatchable<bool> Standby { get { return iProduct.Standby; } }
        public Watchable<ITopologySender> Sender { get; }
        IWatchable<ITopologySender> ITopologyGroup.Sender { get { return Sender; } }
        public IWatchable<IEnumerable<ITopologySource>> Sources { get { return iSources; } }
        public IWatchable<ITopologySource> GroupSource { get { return iSource; } }
        public bool HasCredentialsService { get { return Attributes.Contains("Credentials"); } }
        public IProxyCredentials CredentialsService { get; private set; }
        public bool HasOAuthService { get { return Attributes.Contains("OAuth"); } }
        public IProxyOAuth OAuthService { get; private set; }

        public Task SetStandby(bool aValue)
        {
            return iProduct.SetStandby(aValue);
        }

        public Task SetSourceIndex(uint aIndex)
        {
            return iProduct.SetSourceIndex(aIndex);
        }

        public void Dispose()
        {
            iCancellation.Cancel();
            iSourceXmlWatcher?.Dispose();
            iSourceIndexWatcher?.Dispose();
            Sender.Dispose();
            iSources.Dispose();
            iSource.Dispose();
        }
    }

    /// <summary>
    /// A group per product.
    /// </summary>
    public class Topology2 : IDisposable
    {
        private readonly WatchableUnordered<TopologyGroup> iGroups;
        private readonly Dictionary<IProxyProduct, TopologyGroup> iLookup = new Dictionary<IProxyProduct, TopologyGroup>();
        private readonly UnorderedMap<IProxyProduct> iProducts;

        public Topology2(Topology1 aTopology1, ILog aLog)
        {
            Network = aTopology1.Network;
            iGroups = new WatchableUnordered<TopologyGroup>(Network);
            iProducts = new UnorderedMap<IProxyProduct>(aTopology1.Products, p =>
            {
                var group = new TopologyGroup(Network, p);
                iLookup.Add(p, group);
                iGroups.Add(group);
            }, p =>
            {
                var group = iLookup[p];
                iLookup.Remove(p);
                iGroups.Remove(group);
                group.Dispose();
            });
        }

        internal ITopologyNetwork Network { get; }

        internal IWatchableUnordered<TopologyGroup> Groups { get { return iGroups; } }

        public void Dispose()
        {
            iProducts.Dispose();
            iGroups.Dispose();
        }
    }

    /// <summary>
    /// The sender of each group that has one.
    /// </summary>
    public class Topology3 : IDisposable
    {
        private readonly UnorderedMap<TopologyGroup> iGroups;

        public Topology3(Topology2 aTopology2, ILog aLog)
        {
            Network = aTopology2.Network;
            Groups = aTopology2.Groups;
            iGroups = new UnorderedMap<TopologyGroup>(aTopology2.Groups, g =>
            {
                if (g.Attributes.Contains("Sender"))
                {
                    g.Sender.Update(new TopologySender(true, g.Device));
                }
            }, g => g.Sender.Update(new TopologySender(false, null)));
        }

        internal ITopologyNetwork Network { get; }

        internal IWatchableUnordered<TopologyGroup> Groups { get; }

        public void Dispose()
        {
            iGroups.Dispose();
        }
    }

    internal class TopologyRoom : ITopologyRoom, IDisposable
    {
        private readonly List<TopologyGroup> iGroupList = new List<TopologyGroup>();
        private readonly Watchable<IEnumerable<ITopologyGroup>> iGroups;

        public TopologyRoom(IWatchableThread aThread, string aName)
        {
            Name = aName;
            iGroups = new Watchable<IEnumerable<ITopologyGroup>>(aThread, "Groups", new ITopologyGroup[0]);
            StandbyState = new Watchable<EStandby>(aThread, "Standby", EStandby.Off);
            SourceList = new Watchable<IEnumerable<ITopologySource>>(aThread, "Sources", new ITopologySource[0]);
            CurrentSource = new Watchable<ITopologySource>(aThread, "Source", null);
        }

        public string Name { get; }

        internal IEnumerable<TopologyGroup> GroupList { get { return iGroupList; } }

        internal void AddGroup(TopologyGroup aGroup)
        {
            iGroupList.Add(aGroup);
            PublishGroups();
        }

        internal void RemoveGroup(TopologyGroup aGroup)
        {
            iGroupList.Remove(aGroup);
            PublishGroups();
        }

        private void PublishGroups()
        {
            iGroups.Update(iGroupList.OrderBy(g => g.Device.Udn, StringComparer.Ordinal).ToList());
        }

        internal Watchable<EStandby> StandbyState { get; }
        internal Watchable<IEnumerable<ITopologySource>> SourceList { get; }
        internal Watchable<ITopologySource> CurrentSource { get; }

        public IWatchable<EStandby> Standby { get { return StandbyState; } }
        public IWatchable<IEnumerable<ITopologyGroup>> Groups { get { return iGroups; } }
        public IWatchable<IEnumerable<ITopologySource>> Sources { get { return SourceList; } }
        public IWatchable<ITopologySource> Source { get { return CurrentSource; } }

        public void SetStandby(bool aValue)
        {
            foreach (var group in iGroupList)
            {
                group.SetStandby(aValue);
            }
        }

        public void Dispose()
        {
            iGroups.Dispose();
            StandbyState.Dispose();
            SourceList.Dispose();
            CurrentSource.Dispose();
        }
    }

    /// <summary>
    /// The groups by room name; a room lasts while it has a group.
    /// </summary>
    public class Topology4 : IDisposable
    {
        private readonly WatchableUnordered<TopologyRoom> iRooms;
        private readonly Dictionary<string, TopologyRoom> iLookup = new Dictionary<string, TopologyRoom>();
        private readonly Dictionary<TopologyGroup, IDisposable> iRoomWatchers = new Dictionary<TopologyGroup, IDisposable>();
        private readonly Dictionary<TopologyGroup, TopologyRoom> iRoomOf = new Dictionary<TopologyGroup, TopologyRoom>();
        private readonly UnorderedMap<TopologyGroup> iGroups;

        public Topology4(Topology3 aTopology3, ILog aLog)
        {
            Network = aTopology3.Network;
            iRooms = new WatchableUnordered<TopologyRoom>(Network);
            iGroups = new UnorderedMap<TopologyGroup>(aTopology3.Groups,
                g => iRoomWatchers.Add(g, g.Room.CreateWatcher(name => Move(g, name))),
                g =>
                {
                    iRoomWatchers[g].Dispose();
                    iRoomWatchers.Remove(g);
                    Move(g, null);
                });
        }

        private void Move(TopologyGroup aGroup, string aRoom)
        {
            TopologyRoom room;
            if (iRoomOf.TryGetValue(aGroup, out room))
            {
                iRoomOf.Remove(aGroup);
                room.RemoveGroup(aGroup);
                if (!room.GroupList.Any())
                {
                    iLookup.Remove(room.Name);
                    iRooms.Remove(room);
                    room.Dispose();
                }
            }
            if (aRoom != null)
            {
                if (!iLookup.TryGetValue(aRoom, out room))
                {
                    room = new TopologyRoom(Network, aRoom);
                    iLookup.Add(aRoom, room);
                    iRooms.Add(room);
                }
                iRoomOf.Add(aGroup, room);
                room.AddGroup(aGroup);
            }
        }

        internal ITopologyNetwork Network { get; }

        internal IWatchableUnordered<TopologyRoom> Rooms { get { return iRooms; } }

        public void Dispose()
        {
            iGroups.Dispose();
            iRooms.Dispose();
        }
    }

    /// <summary>
    /// Each room's sources (those of all its groups), the source it plays (its first group's) and
    /// its standby: On or Off when all its groups agree, else Mixed.
    /// </summary>
    public class Topology5 : IDisposable
    {
        private readonly Dictionary<TopologyRoom, Action> iWatchers = new Dictionary<TopologyRoom, Action>();
        private readonly UnorderedMap<TopologyRoom> iRooms;

        public Topology5(Topology4 aTopology4, ILog aLog)
        {
            Network = aTopology4.Network;
            Rooms = aTopology4.Rooms;
            iRooms = new UnorderedMap<TopologyRoom>(aTopology4.Rooms, r =>
            {
                var groupWatchers = new List<IDisposable>();
                Action update = () =>
                {
                    var groups = r.Groups.Value.Cast<TopologyGroup>().ToList();
                    r.SourceList.Update(groups.SelectMany(g => g.Sources.Value).ToList());
                    r.CurrentSource.Update(groups.Select(g => g.GroupSource.Value).FirstOrDefault());
                    var standby = groups.Select(g => g.Standby.Value).Distinct().ToList();
                    r.StandbyState.Update(standby.Count > 1 ? EStandby.Mixed : standby.FirstOrDefault() ? EStandby.On : EStandby.Off);
                };
                var roomWatcher = r.Groups.CreateWatcher(groups =>
                {
                    groupWatchers.ForEach(w => w.Dispose());
                    groupWatchers.Clear();
                    foreach (var group in groups)
                    {
                        groupWatchers.Add(group.Sources.CreateWatcher(v => update()));
                        groupWatchers.Add(group.GroupSource.CreateWatcher(v => update()));
                        groupWatchers.Add(group.Standby.CreateWatcher(v => update()));
                    }
                    update();
                });
                iWatchers.Add(r, () =>
                {
                    roomWatcher.Dispose();
                    groupWatchers.ForEach(w => w.Dispose());
                });
            }, r =>
            {
                iWatchers[r]();
                iWatchers.Remove(r);
            });
        }

        internal ITopologyNetwork Network { get; }

        internal IWatchableUnordered<TopologyRoom> Rooms { get; }

        public void Dispose()
        {
            iRooms.Dispose();
        }
    }

    /// <summary>
    /// The rooms that have a source to play.
    /// </summary>
    public class Topology6 : IDisposable
    {
        private readonly WatchableUnordered<ITopologyRoom> iRooms;
        private readonly Dictionary<TopologyRoom, IDisposable> iWatchers = new Dictionary<TopologyRoom, IDisposable>();
        private readonly UnorderedMap<TopologyRoom> iTopologyRooms;

        public Topology6(Topology5 aTopology5, ILog aLog)
        {
            iRooms = new WatchableUnordered<ITopologyRoom>(aTopology5.Network);
            iTopologyRooms = new UnorderedMap<TopologyRoom>(aTopology5.Rooms,
                r => iWatchers.Add(r, r.Source.CreateWatcher(s =>
                {
                    var listed = iRooms.Values.Contains(r);
                    if (s != null && !listed)
                    {
                        iRooms.Add(r);
                    }
                    else if (s == null && listed)
                    {
                        iRooms.Remove(r);
                    }
                })),
                r =>
                {
                    iWatchers[r].Dispose();
                    iWatchers.Remove(r);
                    iRooms.Remove(r);
                });
        }

        public IWatchableUnordered<ITopologyRoom> Rooms { get { return iRooms; } }

        public void Dispose()
        {
            iTopologyRooms.Dispose();
            iRooms.Dispose();
        }
    }
}
