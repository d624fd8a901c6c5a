// Stand-in for CyreTro.Net.Core, the network control-point library: its start parameters, the
// library object the app creates and starts on a subnet, and the subnet list read from this
// machine's own network adapters (System.Net.NetworkInformation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CyreTro.Net.Core
{
    public delegate void ChangedListener();

    public delegate void MessageListener(string aMessage);

    public class InitParams
    {
        public bool IncludeLoopbackNetworkAdapter;
        public bool HostUdpIsLowQuality;
        public uint NumSubscriberThreads;
        public uint NumActionInvokerThreads;
        public uint NumEventSessionThreads;
        public uint TcpConnectTimeoutMs;
        public ChangedListener SubnetListChangedListener;
        public uint SubscriptionDurationSecs;
        public string HttpUserAgent;
        public MessageListener LogOutput;
        public MessageListener FatalErrorHandler;
    }

    public class Library : IDisposable
    {
        public enum DebugLevel : uint
        {
            None = 0
        }

        public enum DebugSeverity : uint
        {
            Trace = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Fatal = 4
        }

        private static DebugLevel iDebugLevel;
        private static DebugSeverity iDebugSeverity;
        private static Library iCurrent;

        private readonly InitParams iInitParams;
        private readonly object iLock = new object();
        private bool iSuspended;
        private bool iDisposed;

        public static void SetDebugLevel(DebugLevel aLevel)
        {
            iDebugLevel = aLevel;
        }

        public static void SetDebugSeverity(DebugSeverity aSeverity)
        {
            iDebugSeverity = aSeverity;
        }

        public static Library Create(InitParams aInitParams)
        {
            var library = new Library(aInitParams);
            iCurrent = library;
            return library;
        }

        internal static bool IncludeLoopback { get { return iCurrent != null && iCurrent.iInitParams.IncludeLoopbackNetworkAdapter; } }

        private Library(InitParams aInitParams)
        {
            iInitParams = aInitParams;
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        }

        public void StartCp(uint aSubnet)
        {
            Log(DebugSeverity.Info, "Control point started on subnet " + aSubnet);
        }

        public void SetCurrentSubnet(NetworkAdapter aAdapter)
        {
            Log(DebugSeverity.Info, "Current subnet set to " + aAdapter.Name());
        }

        public void NotifySuspended()
        {
            lock (iLock)
            {
                iSuspended = true;
            }
        }

        // Adapters may have come and gone while suspended, so the listener is told to look again.
        public void NotifyResumed()
        {
            lock (iLock)
            {
                iSuspended = false;
            }
            SubnetListChanged();
        }

        public void Dispose()
        {
            NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
            lock (iLock)
            {
                iDisposed = true;
            }
            if (iCurrent == this)
            {
                iCurrent = null;
            }
        }

        private void NetworkAddressChanged(object aSender, EventArgs aArgs)
        {
            lock (iLock)
            {
                if (iSuspended)
                {
                    return;
                }
            }
            SubnetListChanged();
        }

        private void SubnetListChanged()
        {
            ChangedListener listener;
            lock (iLock)
            {
                listener = iDisposed ? null : iInitParams.SubnetListChangedListener;
            }
            listener?.Invoke();
        }

        private void Log(DebugSeverity aSeverity, string aMessage)
        {
            if (iDebugLevel != DebugLevel.None && aSeverity >= iDebugSeverity)
            {
                iInitParams.LogOutput?.Invoke(aMessage + "\n");
            }
        }
    }

    /// <summary>
    /// One IPv4 subnet of this machine. Addresses and subnets are kept least-significant byte first
    /// (192.168.0.1 is 0x0100A8C0).
    /// </summary>
    public class NetworkAdapter
    {
        private readonly string iName;
        private readonly string iFullName;
        private readonly uint iAddress;
        private readonly uint iSubnet;
        private readonly List<string> iRefs = new List<string>();

        internal NetworkAdapter(string aName, string aFullName, uint aAddress, uint aMask)
        {
            iName = aName;
            iFullName = aFullName;
            iAddress = aAddress;
            iSubnet = aAddress & aMask;
        }

        public string Name() { return iName; }

        public string FullName() { return iFullName; }

        public uint Address() { return iAddress; }

        public uint Subnet() { return iSubnet; }

        public void AddRef(string aCookie)
        {
            lock (iRefs)
            {
                iRefs.Add(aCookie);
            }
        }

        public void RemoveRef(string aCookie)
        {
            lock (iRefs)
            {
                if (!iRefs.Remove(aCookie))
                {
                    throw new InvalidOperationException("No reference held under " + aCookie);
                }
            }
        }
    }

    /// <summary>
    /// The machine's subnets when the list is made: one adapter per IPv4 address of each interface
    /// that is up (loopback only when the library was created to include it).
    /// </summary>
    public class SubnetList : IDisposable
    {
        private readonly List<NetworkAdapter> iAdapters;

        public SubnetList()
        {
            var includeLoopback = Library.IncludeLoopback;
            iAdapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus != OperationalStatus.Down)
                .Where(n => includeLoopback || n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new NetworkAdapter(n.Name, n.Description, ToUint(a.Address.GetAddressBytes()), ToUint(a.IPv4Mask.GetAddressBytes()))))
                .ToList();
        }

        public uint Size()
        {
            return (uint)iAdapters.Count;
        }

        public NetworkAdapter SubnetAt(uint aIndex)
        {
            return iAdapters[(int)aIndex];
        }

        public void Dispose()
        {
            iAdapters.Clear();
        }

        private static uint ToUint(byte[] aBytes)
        {
            return (uint)(aBytes[0] | aBytes[1] << 8 | aBytes[2] << 16 | aBytes[3] << 24);
        }
    }
}
