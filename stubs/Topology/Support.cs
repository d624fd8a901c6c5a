// Stand-in for CyreTro.Os.Support: what the app hands the device network (its log and thread,
// storage roots, analytics, and the media network: the adapter in use and the subnets to choose from).
using System;
using System.Collections.Generic;
using CyreTro.Http;
using CyreTro.Net.Core;
using CyreTro.Os.App;
using CyreTro.Tcp;
using CyreTro.Xen;
using ohLog;

namespace CyreTro.Os.Support
{
    public interface ISupportHttpServer
    {
    }

    public interface ISupportUpnpServer
    {
    }

    public interface IHostServices
    {
    }

    public interface IImagingHelper
    {
    }

    /// <summary>
    /// The network adapter in use; Available is false when none is.
    /// </summary>
    public interface IAdapter
    {
        bool Available { get; }
        uint Address { get; }
    }

    public class HandlerAdapter : IAdapter
    {
        public HandlerAdapter()
        {
        }

        public HandlerAdapter(uint aAddress)
        {
            Available = true;
            Address = aAddress;
        }

        public bool Available { get; }
        public uint Address { get; }
    }

    public interface ISubnet
    {
        string Name { get; }
        bool Connected { get; }
        bool Selected { get; }
        void Select();
    }

    /// <summary>
    /// A subnet the user may choose; Select hands its adapter to the network.
    /// </summary>
    public class Subnet : ISubnet
    {
        private readonly Action<NetworkAdapter> iSelect;
        private readonly NetworkAdapter iAdapter;

        public Subnet(Action<NetworkAdapter> aSelect, NetworkAdapter aAdapter, string aName, bool aSelected, bool aConnected)
        {
            iSelect = aSelect;
            iAdapter = aAdapter;
            Name = aName;
            Selected = aSelected;
            Connected = aConnected;
        }

        public string Name { get; }
        public bool Connected { get; }
        public bool Selected { get; private set; }

        public void Select()
        {
            Selected = true;
            iSelect(iAdapter);
        }
    }

    public interface ISupportMediaNetwork : IDisposable
    {
        IWatchable<IAdapter> Adapter { get; }
        IWatchable<IEnumerable<ISubnet>> Subnets { get; }
        ISupportHttpServer HttpServer { get; }
        ISupportUpnpServer UpnpServer { get; }
        IWatchable<uint> HttpPort { get; }
        void SetHttpPort(uint aValue);
        void SetHttpUserAgent(string aValue);
        void Suspend();
        void Resume();
    }

    /// <summary>
    /// Everything the network layers need from the app; it is also their log and their thread.
    /// </summary>
    public interface ISupport : ILog, IWatchableThread, IDisposable
    {
        JsonValue SystemUpdate();
        JsonValue SystemUpdateInfo();
        void WatchdogFired(string aType);
        IImagingHelper ImagingHelper { get; }
        void Track(string aId, IDictionary<string, string> aData);
        void Track(string aId, string aKey, string aValue);
        void Report(Exception aException, Dictionary<string, string> aData);
        string DataRoot { get; }
        string AppRoot { get; }
        ISupportHttpServer HttpServer { get; }
        ILocalisedTextProvider LocalisedTextProvider { get; }
        ISupportMediaNetwork MediaNetwork { get; }
        IFolderWatcherManager FolderWatcherManager { get; }
        IHostServices HostServices { get; }
        IWatchableSetting<bool> EnableFolderWatching { get; }
        IFileSystem FileSystem { get; }
        string MachineName { get; }
        IHttpFrameworkFactory HttpFrameworkFactory { get; }
        IHttpWatchdogFactory HttpWatchdogFactory { get; }
        ITcpServerFactory TcpServerFactory { get; }
        void Suspend();
        void Resume();
    }
}
