/*
 * Builds the app's support services on top of a UPnP-style network library. SupportMediaNetwork
 * creates and configures that library and starts its control point on a saved or default subnet.
 * It also publishes two watchables: the list of subnets, and the adapter that holds the local
 * address. The library's subnet-change callback only schedules BuildSubnetList on the watchable
 * thread, and selecting a subnet goes through SetAdapter, which stores the choice in settings,
 * switches the library's subnet and schedules another rebuild. KazooSupport gathers the log,
 * thread, file system, HTTP/TCP factories and analytics behind ISupport, and forwards dispose,
 * suspend and resume to its SupportMediaNetwork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ohLog;

using CyreTro.Http;
using CyreTro.Net.Core;
using CyreTro.Os.App;
using CyreTro.Os.Support;
using CyreTro.Tcp;
using CyreTro.Xen;


namespace Kazoo.Core
{
	internal class SupportMediaNetwork : ISupportMediaNetwork
	{
        /// <summary>
        /// Tag passed to both AddRef and RemoveRef, so the references this class takes on adapters
        /// are released under the same tag.
        /// </summary>
        private const string kCookie = "Subnet";
        /// <summary>
        /// Subnets equal to this value are not dropped; BuildSubnetList moves them to the end of
        /// the published list.
        /// </summary>
        private const uint kPrivateSubnet = 65193;

		private readonly Library iLibrary;
        private readonly Watchable<IAdapter> iAdapter;
        private readonly Watchable<IEnumerable<ISubnet>> iSubnets;
        private readonly IWatchableThread iThread;
        private readonly ILog iLog;
        private readonly IAppSettings iSettings;

        /// <summary>
        /// Adapters referenced by the last BuildSubnetList; the next rebuild releases them after
        /// the new list is published.
        /// </summary>
        private List<NetworkAdapter> iAdapters;
        /// <summary>
        /// The preferred subnet is the one last chosen and saved in settings, while the current one
        /// is what the library is using; 0 in either means none.
        /// </summary>
        private uint iSubnetPreferred;
        private uint iSubnetCurrent;

        public SupportMediaNetwork(IWatchableThread aThread, IAppSettings aSettings, ILog aLog, ISystemInfo aSystemInfo, Version aVersion)
        {
            // Until SetAdapter runs, the adapter watchable holds a HandlerAdapter built without an
            // address.
            iAdapter = new Watchable<IAdapter>(aThread, "adapter", new HandlerAdapter());
            iSubnets = new Watchable<IEnumerable<ISubnet>>(aThread, "subnet", new List<ISubnet>());

            iThread = aThread;
            iLog = aLog;
            iSettings = aSettings;

            iAdapters = new List<NetworkAdapter>();

            var lInitParams = new InitParams();
            lInitParams.IncludeLoopbackNetworkAdapter = false;
            lInitParams.HostUdpIsLowQuality = true;
            lInitParams.NumSubscriberThreads = 10;
            lInitParams.NumActionInvokerThreads = 9;
            lInitParams.NumEventSessionThreads = 9;
            lInitParams.TcpConnectTimeoutMs = 5000;
            // The library invokes this when interfaces change; the handler only schedules work, so
            // all list and adapter state changes happen on the watchable thread.
            lInitParams.SubnetListChangedListener = new ChangedListener(SubnetListChanged);
            lInitParams.SubscriptionDurationSecs = 80;
            lInitParams.HttpUserAgent = string.Format("Fabrikam Kazoo/{0} ({1})", aVersion, aSystemInfo.VersionString);

            // Both normal log output and fatal errors from the library are routed to the network
            // log's Write.
            var lLogOutput = new MessageListener(aLog.Write);
            lInitParams.LogOutput = lLogOutput;
            lInitParams.FatalErrorHandler = lLogOutput;

            Library.SetDebugLevel((Library.DebugLevel)984);
            Library.SetDebugSeverity((Library.DebugSeverity)4);
            iLibrary = Library.Create(lInitParams);

            // A saved value of 0 means no subnet has been stored yet, and SetDefaultSubnet then
            // writes one into settings.
            iSubnetPreferred = iSettings.Subnet;

            if (iSubnetPreferred == 0)
            {
                SetDefaultSubnet();
            }

            iSubnetCurrent = iSubnetPreferred;
            iLibrary.StartCp(iSubnetPreferred);

            // Builds the first subnet list at once instead of waiting for the library's change
            // callback.
            SubnetListChanged();
        }

        public void Dispose()
		{
			// The library is disposed before the two watchables it feeds.
			iLibrary.Dispose();

			iSubnets.Dispose();
            iAdapter.Dispose();
		}


		public void SetHttpPort(uint aValue)
		{
            throw new NotImplementedException();
		}

		public void SetHttpUserAgent(string aValue)
		{
            throw new NotImplementedException();
        }

		public IWatchable<IAdapter> Adapter { get { return iAdapter; } }

        public IWatchable<IEnumerable<ISubnet>> Subnets { get { return iSubnets; }	}

		public ISupportHttpServer HttpServer { get { return null; } }

		public ISupportUpnpServer UpnpServer { get { return null; } }

        public IWatchable<uint> HttpPort { get { throw new NotSupportedException(); } }

		public void Suspend()
		{
			iLibrary.NotifySuspended(); 
		}

		public void Resume()
		{
			iLibrary.NotifyResumed(); 
		}

        /// <summary>
        /// Can be called from the library's callback, from BuildSubnetList and from SetAdapter;
        /// each call queues a full rebuild.
        /// </summary>
        private void SubnetListChanged()
        {
            iThread.Schedule(BuildSubnetList);
        }
        
        /// <summary>
        /// Runs on the watchable thread. New adapters get their reference before old ones lose
        /// theirs, so an adapter present in both enumerations never drops to zero references
        /// mid-rebuild.
        /// </summary>
        private void BuildSubnetList()
        {
            var lAnySubnetConnected = false;
            bool lSubnetSelected = false;

            // release existing adapters
            var lOldAdapters = new List<NetworkAdapter>(iAdapters);
            iAdapters = new List<NetworkAdapter>();

            // enumerate new subnets
            List<Subnet> lSubnets = new List<Subnet>();
            List<Subnet> lSpecSubnets = new List<Subnet>();
            StringBuilder lSubnetLogString = new StringBuilder(1024);
            lSubnetLogString.AppendLine("> Subnet List Update...");
            using (var lSubnetList = new SubnetList())
            {
                var lSize = lSubnetList.Size();
                for (uint i = 0; i < lSize; i++)
                {
                    var adapter = lSubnetList.SubnetAt(i);
                    var name = adapter.Name();
                    var subnetName = FormatSubnetAsIPAddress(adapter.Subnet());

                    // lets remove local carrier info, we can't communicate on that
                    if (name.ToLowerInvariant().Contains("pdp_ip"))
                    {
                        lSubnetLogString.AppendLine("~ Subnet: " + name + " " + subnetName + " :: Filtered Out");
                    }
                    else
                    {
                        lSubnetLogString.AppendLine("~ Subnet: " + name + " " + subnetName);
                        
                        // Only kept adapters are referenced; they stay in iAdapters until the next
                        // rebuild releases them.
                        adapter.AddRef(kCookie);

                        iAdapters.Add(adapter);
                    
                        var isSelected = adapter.Subnet() == iSubnetCurrent;
                        var isPreferred = adapter.Subnet() == iSubnetPreferred;

                        var subnet = CreateSubnet(adapter, isPreferred);
                        // Ordering: ordinary subnets keep enumeration order, and those equal to
                        // kPrivateSubnet are appended after them by the Concat below.
                        if (adapter.Subnet() == kPrivateSubnet)
                        {
                            lSpecSubnets.Add(subnet);
                        }
                        else
                        {
                            lSubnets.Add(subnet);
                        }

                        // An adapter that matches the current or the preferred subnet counts as
                        // connected, but only the preferred one is marked selected.
                        if (isSelected && !isPreferred)
                        {
                            lAnySubnetConnected = true;
                        }

                        if (isPreferred)
                        {
                            subnet.Select();
                            lAnySubnetConnected = true;
                        }
                    }
                }
            }
            iLog.Write(lSubnetLogString.ToString());

            var lSortedSubnets = lSubnets.Concat(lSpecSubnets).ToList();

            // list final subnets
            lSubnetLogString = new StringBuilder(1024);
            lSubnetLogString.AppendLine("> Final subnet list contains...");
            for (int iFSL = 0; iFSL < lSortedSubnets.Count(); iFSL++)
            {
                Subnet finSub = lSortedSubnets.ElementAt(iFSL);
                lSubnetLogString.AppendLine(string.Format("name={0} connected={1} selected={2}", finSub.Name, finSub.Connected, finSub.Selected));
            }
            iLog.Write(lSubnetLogString.ToString());

            // select a subnet if none are selected
            if (!lAnySubnetConnected)
            {
                //if we have anything in our list
                if (lSortedSubnets.Any())
                {
                    // Prefer EN0 interface.
                    Subnet lPreferred = lSortedSubnets.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("en0"));
                    if (lPreferred != null)
                        lPreferred.Select();
                    else
                        lSortedSubnets.First().Select();

                    lSubnetSelected = true;
                }
                else
                {
                    // With no usable subnets, SetAdapter(null) resets the current subnet to 0 and
                    // publishes an adapter without an address.
                    SetAdapter(null);
                }
            }
            
            // the preferred subnet is not in use, so list it as not present
            if (iSubnetCurrent != iSubnetPreferred && iSubnetPreferred != 0)
            {
                Subnet lSubnet = new Subnet((a) => { }, null, CreateSubnetName("Not Present", iSubnetPreferred), true, false);               
                lSortedSubnets.Add(lSubnet);
            }

            iSubnets.Update(lSortedSubnets);
            
            // release old adapters 
            foreach (var adapter in lOldAdapters)
            {
                // Releases use the same cookie as the AddRef in the previous rebuild.
                adapter.RemoveRef(kCookie);
            }

            // a subnet was selected, so the list is built again
            if (lSubnetSelected)
                SubnetListChanged();
        }

        /// <summary>
        /// Each Subnet is given SetAdapter as its callback, together with the adapter and its
        /// display name; the preferred flag is passed as the selected argument.
        /// </summary>
        private Subnet CreateSubnet(NetworkAdapter aAdapter, bool aSelected)
        {
            return new Subnet(SetAdapter, aAdapter, CreateSubnetName(aAdapter.Name(), aAdapter.Subnet()), aSelected, true);
        }

        private string CreateSubnetName(string aName, uint aSubnet)
        {
            var lSubnet = FormatSubnetAsIPAddress(aSubnet);
            
            if (String.IsNullOrWhiteSpace(aName))
                return lSubnet;

            return string.Format("{0} ({1})", lSubnet, aName);
        }
        
        /// <summary>
        /// With an adapter, its subnet becomes the preferred one and is saved to settings. If it
        /// differs from the current subnet, the library is switched and a rebuild is queued; if
        /// only the preference changed, just the rebuild is queued. The address is published in
        /// both cases. With null, only the current subnet is cleared.
        /// </summary>
        private void SetAdapter(NetworkAdapter aAdapter)
        {
            var oldPref = iSubnetPreferred;
            if (aAdapter != null)
            {
                // Save this subnet as the preferred subnet.
                iSubnetPreferred = aAdapter.Subnet();
                iSettings.Subnet = iSubnetPreferred;

                if (iSubnetCurrent != aAdapter.Subnet())
                {
                    var subnetNum = aAdapter.Subnet();
                    // Same lowest-byte-first formatting as FormatSubnetAsIPAddress.
                    var subnetAsIp = String.Format("{0}.{1}.{2}.{3}", subnetNum & 0xFF, (subnetNum >> 8) & 0xFF, (subnetNum >> 16) & 0xFF, subnetNum >> 24);
                    iLog.Write(String.Format("Set adapter to {0}({1}) - {2}\n", subnetAsIp, aAdapter.Name(), aAdapter.FullName()));
                    iSubnetCurrent = aAdapter.Subnet();
                    iLibrary.SetCurrentSubnet(aAdapter);
                    // A rebuild is needed so the published Selected flags follow the new current
                    // subnet.
                    SubnetListChanged();
                }
                else if( oldPref != iSubnetPreferred )
                    SubnetListChanged();

                // Watchable update
                var lAddress = aAdapter.Address();
                // The adapter address is formatted the same way, lowest byte first.
                var lAddressString = String.Format("{0}.{1}.{2}.{3}", lAddress & 0xFF, (lAddress >> 8) & 0xFF, (lAddress >> 16) & 0xFF, lAddress >> 24);
                iLog.Write("My IP address is: {0}", lAddressString);
                iAdapter.Update(new HandlerAdapter(lAddress));
            }
            else
            {
                iSubnetCurrent = 0;
                iLog.Write("My IP address is: {0}", "Not Connected.");
                iAdapter.Update(new HandlerAdapter());
            }
        }

        /// <summary>
        /// Writes only to settings and leaves iSubnetPreferred alone. It picks the first adapter
        /// whose name contains "en0", otherwise the first in the list, and writes nothing when the
        /// list is empty. No AddRef is taken on these adapters.
        /// </summary>
        private void SetDefaultSubnet()
        {
            using (var subnetList = new SubnetList())
            {
                if (subnetList.Size() > 0)
                {
                    List<NetworkAdapter> adapters = new List<NetworkAdapter>();
                    
                    for (uint i = 0; i < subnetList.Size(); i++)
                    {
                        adapters.Add(subnetList.SubnetAt(i));
                    }

                    var preferred = adapters.FirstOrDefault(s => s.Name().ToLowerInvariant().Contains("en0"));

                    if (preferred != null)
                    {
                        iSettings.Subnet = preferred.Subnet();
                    }
                    else
                    {
                        iSettings.Subnet = subnetList.SubnetAt(0).Subnet();
                    }
                }
            }
        }

        private string FormatSubnetAsIPAddress(uint subnet)
        {
            var asIP = String.Format("{0}.{1}.{2}.{3}",
                                subnet & 0xFF,
                                (subnet >> 8) & 0xFF,
                                (subnet >> 16) & 0xFF,
                                subnet >> 24);
            return asIP;
       } 
    }

    /// <summary>
    /// Implements ISupport by holding injected services and delegating to them; only the media
    /// network is created here.
    /// </summary>
    public class KazooSupport : ISupport
    {
        private readonly ILog iLog;
        private readonly IWatchableThread iThread;
        private readonly SupportMediaNetwork iSupportMediaNetwork;

        private readonly string iDataRoot;
        private readonly string iAppRoot;
        private readonly IHttpFrameworkFactory iHttpFrameworkFactory;
        private readonly IHttpWatchdogFactory iHttpWatchdogFactory;
        private readonly ITcpServerFactory iTcpServerFactory;
        private readonly IFileSystem iFileSystem;
        
        private readonly string iMachineName;

        private readonly IAnalyticsSupport analytics;
      
        public KazooSupport(
                IWatchableThread aThread,
				IAppSettings aSettings,
				Logger aLogger,
				Version aVersion,
				ISystemInfo aSystemInfo,
				IFileSystem aFileSystem,
				IHttpFrameworkFactory aHttpFrameworkFactory,
                IHttpWatchdogFactory aHttpWatchdogFactory,
                ITcpServerFactory aTcpServerFactory,
				string aDataRoot,
				string aAppRoot,
				IAnalyticsSupport analytics)
        {
			// The app log serves this class, and the logger's separate NetLog goes to the network
			// layer.
			iLog = aLogger.AppLog;
			iThread = aThread;
			iDataRoot = aDataRoot;
			iAppRoot = aAppRoot;
            iFileSystem = aFileSystem;
            iHttpFrameworkFactory = aHttpFrameworkFactory;
            iHttpWatchdogFactory = aHttpWatchdogFactory;
            iTcpServerFactory = aTcpServerFactory;

            this.analytics = analytics;

            // If reading the computer name throws, MachineName falls back to "Unknown" instead of
            // failing construction.
            try
            {
                iMachineName = aSystemInfo.ComputerName;
            }
            catch
            {
                iMachineName = "Unknown";
            }

		    // Created last; its constructor creates the library and starts the control point, so
		    // construction starts network activity.
		    iSupportMediaNetwork = new SupportMediaNetwork(aThread, aSettings, aLogger.NetLog, aSystemInfo, aVersion);
        }

		public void Dispose()
		{
			iSupportMediaNetwork.Dispose();
		}

        public JsonValue SystemUpdate()
        {
			throw new NotImplementedException();
        }

        public JsonValue SystemUpdateInfo()
        {
			throw new NotImplementedException();
        }

        public void WatchdogFired(string aType)
        {
			throw new NotSupportedException();
        }

		public IImagingHelper ImagingHelper { get { return null; } }

        public void Track(string aId, IDictionary<string,string> aData)
        {
            // Both Track overloads end in analytics.Track; the three-argument form wraps its pair
            // into a one-entry dictionary.
            analytics.Track(aId, aData);
        }

        public void Track(string aId, string aKey, string aValue)
        {
            analytics.Track(aId, new Dictionary<string, string> { { aKey, aValue } });
        }

        public void Report(Exception aException, Dictionary<string,string> aData)
        {
            analytics.ReportException(aException, aData);
        }

        public string DataRoot { get { return iDataRoot; } }

		public string AppRoot { get { return iAppRoot; } }

		public ISupportHttpServer HttpServer { get { return null; } }

		public CyreTro.Os.App.ILocalisedTextProvider LocalisedTextProvider { get { return null; } }

        public ISupportMediaNetwork MediaNetwork { get { return iSupportMediaNetwork; } }

        public IFolderWatcherManager FolderWatcherManager { get { return null; } }
        
        public IHostServices HostServices { get { return null; } }

        public IWatchableSetting<bool> EnableFolderWatching { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Write, With and LogPrepender all delegate to the app log taken in the constructor.
        /// </summary>
        public void Write(string aValue)
        {
            iLog.Write(aValue);
        }

        public ILog With(string aKey, object aValue) { return iLog.With(aKey, aValue); }

        public ILogPrepender LogPrepender { get { return iLog.LogPrepender; } }

        public IFileSystem FileSystem { get { return iFileSystem; } } 

        public string MachineName { get { return iMachineName; } } 
        
        public IHttpFrameworkFactory HttpFrameworkFactory { get { return iHttpFrameworkFactory; } }

        public IHttpWatchdogFactory HttpWatchdogFactory { get { return iHttpWatchdogFactory; } }

        public ITcpServerFactory TcpServerFactory { get { return iTcpServerFactory; } }

        /// <summary>
        /// Assert, Schedule and Execute forward unchanged to the watchable thread that the media
        /// network also schedules on.
        /// </summary>
        public void Assert()
        {
            iThread.Assert();
        }

		public void Schedule(Action aAction)
		{
			iThread.Schedule(aAction);
		}

		public void Execute(Action aAction)
		{
			iThread.Execute(aAction);
		}

		public void Suspend()
		{
			// Suspend and Resume reach the library through the media network's NotifySuspended and
			// NotifyResumed.
			iSupportMediaNetwork.Suspend();
		}

		public void Resume()
		{
            iSupportMediaNetwork.Resume();
		}
    }
}
