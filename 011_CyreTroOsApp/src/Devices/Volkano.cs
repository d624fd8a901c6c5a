using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreTro.Os.App;
using ohOs.Topology.Updates;

namespace CyreTro.Os
{
    // The update network of the device library: players in either boot mode with the services that
    // firmware updates and configuration go through.

    /// <summary>
    /// A player in its main or its fallback mode (in fallback it has no product service); each proxy
    /// is null where the player lacks that service. SubscriptionTask ends once the proxies are made.
    /// </summary>
    public interface IVolkanoDevice : IDisposable
    {
        string Udn { get; }
        string MacAddress { get; }
        string ProductId { get; }
        IEnumerable<string> Attributes { get; }
        bool IsMain { get; }
        bool IsFallback { get; }
        bool SupportsUpdate { get; }
        bool SupportsConfiguration { get; }
        bool SupportsZones { get; }
        IProxyUpdate ProxyUpdate { get; }
        IProxyPrivacy ProxyPrivacy { get; }
        IProxyVolkano ProxyVolkano { get; }
        IProxyProduct ProxyProduct { get; }
        IProxyConfigApp ProxyConfigApp { get; }
        IProxyZones ProxyZones { get; }
        Task SubscriptionTask { get; }
    }

    /// <summary>
    /// The players on the update network; one that reboots leaves and comes back as a new device.
    /// </summary>
    public interface ITopologyVolkano
    {
        IWatchableUnordered<IVolkanoDevice> Devices { get; }
    }

    /// <summary>
    /// A player's identity and firmware, and rebooting it into the other boot mode.
    /// </summary>
    public interface IProxyVolkano : IDisposable
    {
        string MacAddress { get; }
        string ProductId { get; }
        string SoftwareVersion { get; }
        Task BootToFallback();
        Task BootToMain();
    }

    public interface IProxyPrivacy : IDisposable
    {
    }

    public interface IProxyZones : IDisposable
    {
    }
}
