// Stand-in for the update network of CyreTro.Os: InjectorVolkano (players in either boot mode,
// through the control point, which finds none here) and TopologyVolkano, which makes an
// IVolkanoDevice of each device on the network that has the volkano service, with the proxies of
// the other services it has (update, product, config-app).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using CyreTro.Os.Support;
using ohLog;
using ohOs.Topology.Updates;

namespace CyreTro.Os
{
    public class InjectorVolkano : Injector
    {
        public InjectorVolkano(Action<IInjectorDevice> aAdd, Action<IInjectorDevice> aRemove, ILog aLog)
            : base("volkano", aAdd, aRemove, aLog)
        {
        }
    }

    public class InjectorVolkanoFactory
    {
        private readonly Func<Action<IInjectorDevice>, Action<IInjectorDevice>, ILog, InjectorVolkano> iCreate;

        public InjectorVolkanoFactory(Func<Action<IInjectorDevice>, Action<IInjectorDevice>, ILog, InjectorVolkano> aCreate)
        {
            iCreate = aCreate;
        }

        public InjectorVolkano Create(Action<IInjectorDevice> aAdd, Action<IInjectorDevice> aRemove, ILog aLog)
        {
            return iCreate(aAdd, aRemove, aLog);
        }
    }

    /// <summary>
    /// Its injector puts the players it finds on the network; a device joins Devices once the
    /// proxies of its services are made.
    /// </summary>
    public class TopologyVolkano : ITopologyVolkano, IDisposable
    {
        private readonly InjectorVolkano iInjector;
        private readonly DeviceMap<IVolkanoDevice> iDevices;

        public TopologyVolkano(ISupport aSupport, IWatchableThread aThread, TopologyNetwork aNetwork, InjectorVolkanoFactory aFactory)
        {
            iInjector = aFactory.Create(aNetwork.Add, aNetwork.Remove, aSupport);
            IWatchableUnordered<IDevice> devices = null;
            aNetwork.Execute(() => devices = aNetwork.Create<IProxyVolkano>());
            iDevices = new DeviceMap<IVolkanoDevice>(aThread, devices, (d, t, made) => new VolkanoDevice((IInjectorDevice)d, t, made));
        }

        public IWatchableUnordered<IVolkanoDevice> Devices { get { return iDevices.Values; } }

        public void Dispose()
        {
            iDevices.Dispose();
            iInjector.Dispose();
        }
    }

    /// <summary>
    /// In main mode a player has its product service, in fallback it has not.
    /// </summary>
    internal class VolkanoDevice : IVolkanoDevice
    {
        private readonly IInjectorDevice iDevice;
        private readonly TaskCompletionSource<bool> iSubscribed = new TaskCompletionSource<bool>();
        private int iPending = 1;

        public VolkanoDevice(IInjectorDevice aDevice, CancellationToken aToken, Action<VolkanoDevice> aSubscribed)
        {
            iDevice = aDevice;
            Action made = () =>
            {
                if (--iPending == 0)
                {
                    iSubscribed.SetResult(true);
                    aSubscribed(this);
                }
            };
            Subscribe<IProxyVolkano>(p => ProxyVolkano = p, made, aToken);
            Subscribe<IProxyUpdate>(p => ProxyUpdate = p, made, aToken);
            Subscribe<IProxyProduct>(p => ProxyProduct = p, made, aToken);
            Subscribe<IProxyConfigApp>(p => ProxyConfigApp = p, made, aToken);
            Subscribe<IProxyPrivacy>(p => ProxyPrivacy = p, made, aToken);
            Subscribe<IProxyZones>(p => ProxyZones = p, made, aToken);
            made();
        }

        private void Subscribe<T>(Action<T> aSet, Action aMade, CancellationToken aToken)
        {
            if (iDevice.HasService(typeof(T)))
            {
                iPending++;
                iDevice.Create<T>(p =>
                {
                    aSet(p);
                    aMade();
                }, aToken);
            }
        }

        public string Udn { get { return iDevice.Udn; } }
        public string MacAddress { get { return ProxyVolkano.MacAddress; } }
        public string ProductId { get { return ProxyVolkano.ProductId; } }
        public IEnumerable<string> Attributes { get { return ProxyProduct == null ? Enumerable.Empty<string>() : ProxyProduct.Attributes; } }
        public bool IsMain { get { return ProxyProduct != null; } }
        public bool IsFallback { get { return !IsMain; } }
        public bool SupportsUpdate { get { return ProxyUpdate != null; } }
        public bool SupportsConfiguration { get { return ProxyConfigApp != null; } }
        public bool SupportsZones { get { return ProxyZones != null; } }
        public IProxyUpdate ProxyUpdate { get; private set; }
        public IProxyPrivacy ProxyPrivacy { get; private set; }
        public IProxyVolkano ProxyVolkano { get; private set; }
        public IProxyProduct ProxyProduct { get; private set; }
        public IProxyConfigApp ProxyConfigApp { get; private set; }
        public IProxyZones ProxyZones { get; private set; }
        public Task SubscriptionTask { get { return iSubscribed.Task; } }

        public void Dispose()
        {
            foreach (var proxy in new IDisposable[] { ProxyVolkano, ProxyUpdate, ProxyProduct, ProxyConfigApp, ProxyPrivacy, ProxyZones })
            {
                proxy?.Dispose();
            }
        }
    }
}
