// Stand-in for the device network of CyreTro.Os: the network that injectors put devices on (and
// that tells who offers which service), and the injectors that discover players and media servers
// through the control point. The control-point stand-in discovers no devices, so on this network
// only the mock network (InjectorMock) adds any.
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using CyreTro.Os.Support;
using ohLog;

namespace CyreTro.Os
{
    /// <summary>
    /// Devices come and go on the thread given; while suspended, comings and goings wait for Resume.
    /// </summary>
    public class TopologyNetwork : WatchableBase, ITopologyNetwork, IDisposable
    {
        private readonly ILog iLog;
        private readonly List<IInjectorDevice> iDevices = new List<IInjectorDevice>();
        private readonly Dictionary<Type, WatchableUnordered<IDevice>> iServices = new Dictionary<Type, WatchableUnordered<IDevice>>();
        private readonly List<Action> iPending = new List<Action>();
        private bool iSuspended;

        public TopologyNetwork(IWatchableThread aThread, int aMaxCacheEntries, ISupport aSupport)
            : base(aThread)
        {
            iLog = aSupport;
            MaxCacheEntries = aMaxCacheEntries;
            TagManager = new TagManager();
        }

        public int MaxCacheEntries { get; }

        public ITagManager TagManager { get; }

        public IWatchableUnordered<IDevice> Create<T>()
        {
            Assert();
            WatchableUnordered<IDevice> devices;
            if (!iServices.TryGetValue(typeof(T), out devices))
            {
                devices = new WatchableUnordered<IDevice>(WatchableThread);
                foreach (var device in iDevices.Where(d => d.HasService(typeof(T))))
                {
                    devices.Add(device);
                }
                iServices.Add(typeof(T), devices);
            }
            return devices;
        }

        public void Add(IInjectorDevice aDevice)
        {
            Execute(() => Apply(() =>
            {
                iLog.Write("Network: add " + aDevice.Udn);
                iDevices.Add(aDevice);
                foreach (var service in iServices.Where(s => aDevice.HasService(s.Key)))
                {
                    service.Value.Add(aDevice);
                }
            }));
        }

        public void Remove(IInjectorDevice aDevice)
        {
            Execute(() => Apply(() =>
            {
                if (iDevices.Remove(aDevice))
                {
                    iLog.Write("Network: remove " + aDevice.Udn);
                    foreach (var service in iServices.Values)
                    {
                        service.Remove(aDevice);
                    }
                }
            }));
        }

        private void Apply(Action aAction)
        {
            if (iSuspended)
            {
                iPending.Add(aAction);
            }
            else
            {
                aAction();
            }
        }

        public void Suspend()
        {
            Execute(() => iSuspended = true);
        }

        public void Resume()
        {
            Execute(() =>
            {
                iSuspended = false;
                foreach (var action in iPending)
                {
                    action();
                }
                iPending.Clear();
            });
        }

        public void Dispose()
        {
            Execute(() =>
            {
                foreach (var device in iDevices.ToArray())
                {
                    Remove(device);
                }
                foreach (var service in iServices.Values)
                {
                    service.Dispose();
                }
                iServices.Clear();
            });
        }
    }

    /// <summary>
    /// Discovers devices of one kind and puts them on the network.
    /// </summary>
    public abstract class Injector : IDisposable
    {
        protected readonly ILog iLog;

        protected Injector(string aKind, Action<IInjectorDevice> aAdd, Action<IInjectorDevice> aRemove, ILog aLog)
        {
            Kind = aKind;
            iLog = aLog;
        }

        public string Kind { get; }

        /// <summary>
        /// Searches again; the control point finds no device of this kind on this network.
        /// </summary>
        public void Refresh(bool aForce)
        {
            iLog.Write(string.Format("Injector {0}: search{1}, no devices found", Kind, aForce ? " (forced)" : string.Empty));
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// Players (products); aUdnFilter would say which are wanted, but none are found to filter.
    /// </summary>
    public class InjectorProduct : Injector
    {
        public InjectorProduct(Action<IInjectorDevice> aAdd, Action<IInjectorDevice> aRemove, ILog aLog, Func<string, bool> aUdnFilter, bool aRefreshOnStart)
            : base("product", aAdd, aRemove, aLog)
        {
            if (aRefreshOnStart)
            {
                Refresh(false);
            }
        }
    }

    /// <summary>
    /// Media servers (content directories).
    /// </summary>
    public class InjectorContentDirectory : Injector
    {
        public InjectorContentDirectory(Action<IInjectorDevice> aAdd, Action<IInjectorDevice> aRemove, ILog aLog)
            : base("content directory", aAdd, aRemove, aLog)
        {
        }
    }
}
