using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A device on the network. Create hands a proxy for one of its services to the callback, on
    /// the network's thread, unless the token is cancelled first.
    /// </summary>
    public interface IDevice
    {
        string Udn { get; }
        void Create<T>(Action<T> aCallback, CancellationToken aCancellationToken);
    }

    /// <summary>
    /// A device an injector puts on the network. Wait says whether it has settled (no work pending).
    /// </summary>
    public interface IInjectorDevice : IDevice
    {
        bool HasService(Type aServiceType);
        bool Wait();
    }

    /// <summary>
    /// The network of devices; its thread owns every watchable of the rooms layer.
    /// </summary>
    public interface ITopologyNetwork : IWatchableThread
    {
        ITagManager TagManager { get; }

        /// <summary>
        /// The devices that offer the service whose proxy type is T.
        /// </summary>
        IWatchableUnordered<IDevice> Create<T>();
    }

    /// <summary>
    /// A mock fed by script commands (the first token of a line names the mockable).
    /// </summary>
    public interface IMockable
    {
        void Execute(IEnumerable<string> aValue);
    }

    public enum EStandby
    {
        On,
        Off,
        Mixed
    }

    /// <summary>
    /// The sender a group is tied to: its own, or for a zone receiver the one that feeds it.
    /// </summary>
    public interface ITopologySender
    {
        bool Enabled { get; }
        IDevice Device { get; }
    }

    /// <summary>
    /// One product: its device, attributes ("Info", "Time", "Volume", "Sender", "Pins", "Transport",
    /// "Credentials", "OAuth", "ZoneReceiver" ...), standby, sources and the source it plays, and the
    /// proxies of its credentials and OAuth services where it has them.
    /// </summary>
    public interface ITopologyGroup
    {
        string Name { get; }
        IDevice Device { get; }
        IEnumerable<string> Attributes { get; }
        bool HasTransport { get; }
        IWatchable<bool> Standby { get; }
        IWatchable<ITopologySender> Sender { get; }
        IWatchable<IEnumerable<ITopologySource>> Sources { get; }
        IWatchable<ITopologySource> GroupSource { get; }
        bool HasCredentialsService { get; }
        IProxyCredentials CredentialsService { get; }
        bool HasOAuthService { get; }
        IProxyOAuth OAuthService { get; }
        Task SetStandby(bool aValue);
        Task SetSourceIndex(uint aIndex);
    }

    public interface ITopologySource
    {
        uint Index { get; }
        string Name { get; }
        string SystemName { get; }
        string Type { get; }
        bool Visible { get; }
        ITopologyGroup Group { get; }
        IDevice Device { get; }
    }

    /// <summary>
    /// The products that share a room name. Source is the source the room plays (that of its
    /// first group); Sources are those of all its groups, hidden ones included.
    /// </summary>
    public interface ITopologyRoom
    {
        string Name { get; }
        IWatchable<EStandby> Standby { get; }
        IWatchable<IEnumerable<ITopologyGroup>> Groups { get; }
        IWatchable<IEnumerable<ITopologySource>> Sources { get; }
        IWatchable<ITopologySource> Source { get; }
        void SetStandby(bool aValue);
    }

    public static class TopologySourceExtensions
    {
        public static bool IsPlaylistSource(this ITopologySource aSource)
        {
            return aSource.Type == "Playlist";
        }

        public static bool IsRadioSource(this ITopologySource aSource)
        {
            return aSource.Type == "Radio";
        }

        public static bool IsReceiverSource(this ITopologySource aSource)
        {
            return aSource.Type == "Receiver";
        }
    }
}
