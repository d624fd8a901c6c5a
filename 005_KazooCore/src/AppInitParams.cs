/*
 * Bundles the platform services the application core needs into one object that is handed to the
 * Application constructor: file system, HTTP, TCP, system and network info, cryptography, runtime,
 * assembly info, environment, analytics, and a factory that wraps plain settings in secure
 * settings. The constructor stores every argument as given and sets EnableMocking to false. A
 * caller that wants the mock server must set EnableMocking afterwards, before constructing
 * Application, because Application reads it only once.
 */
using System;
using peldevioSettings;

namespace Kazoo.Core
{
    public class AppInitParams
    {
        public AppInitParams(CyreTro.Os.App.IWatchableThread aWatchableThread, CyreTro.Os.App.HttpClients.IHttpClientFactory httpClientFactory,
            CyreTro.Xen.IFileSystem aFileSystem, CyreTro.Xen.IHttpUtility aHttpUtility, CyreTro.Xen.ISystemInfo aSystemInfo, CyreTro.Xen.INetworkInfo aNetworkInfo, CyreTro.Xen.IExceptionFormatter aExceptionFormatter, CyreTro.Xen.ICryptographyUtilities aCryptographyUtilities, CyreTro.Xen.IFrameworkRuntime aFrameworkRuntime,
            CyreTro.Http.IHttpFrameworkFactory aHttpFrameworkFactory, CyreTro.Http.IHttpWatchdogFactory aHttpWatchdogFactory, CyreTro.Tcp.ITcpServerFactory aTcpServerFactory,
            IAnalyticsSupport analytics, CyreTro.Xen.IAssemblyInfo assemblyInfo, CyreTro.Xen.IEnvironment environment, Func<ISettings, ISecureSettings> secureSettingsFactory)
        {
            WatchableThread = aWatchableThread;
            FileSystem = aFileSystem;
            HttpUtility = aHttpUtility;
            SystemInfo = aSystemInfo;
            NetworkInfo = aNetworkInfo;
            ExceptionFormatter = aExceptionFormatter;
            CryptographyUtilities = aCryptographyUtilities;
            FrameworkRuntime = aFrameworkRuntime;
            HttpFrameworkFactory = aHttpFrameworkFactory;
            HttpWatchdogFactory = aHttpWatchdogFactory;
            TcpServerFactory = aTcpServerFactory;
            // Mocking is off by default and is not a constructor parameter, so only the public
            // setter can turn it on.
            EnableMocking = false;
            Analytics = analytics;
            HttpClientFactory = httpClientFactory;
            AssemblyInfo = assemblyInfo;
            Environment = environment;
            SecureSettingsFactory = secureSettingsFactory;
        }

        public CyreTro.Os.App.IWatchableThread WatchableThread { get; private set; }
        public CyreTro.Xen.IFileSystem FileSystem { get; private set; }
        public CyreTro.Xen.IHttpUtility HttpUtility { get; private set; }
        public CyreTro.Xen.ISystemInfo SystemInfo { get; private set; }
        public CyreTro.Xen.INetworkInfo NetworkInfo { get; private set; }
        public CyreTro.Xen.IExceptionFormatter ExceptionFormatter { get; private set; }
        public CyreTro.Xen.ICryptographyUtilities CryptographyUtilities { get; private set; }
        public CyreTro.Xen.IFrameworkRuntime FrameworkRuntime { get; private set; }
        public CyreTro.Http.IHttpFrameworkFactory HttpFrameworkFactory { get; private set; }
        public CyreTro.Http.IHttpWatchdogFactory HttpWatchdogFactory { get; private set; }
        public CyreTro.Tcp.ITcpServerFactory TcpServerFactory { get; private set; }
        /// <summary>
        /// Settable, unlike most members, but Application copies it in its constructor, so a change
        /// made after that has no effect.
        /// </summary>
        public bool EnableMocking { get; set; }
        /// <summary>
        /// Application keeps its own reference to this object from construction time, so replacing
        /// it later does not reach an existing Application.
        /// </summary>
        public IAnalyticsSupport Analytics { get; set; }
        public CyreTro.Os.App.HttpClients.IHttpClientFactory HttpClientFactory { get; private set; }
        public CyreTro.Xen.IAssemblyInfo AssemblyInfo { get; private set; }
        public CyreTro.Xen.IEnvironment Environment { get; private set; }
        /// <summary>
        /// Application calls this once with its freshly created settings store, and the secure
        /// settings it returns back AppSettings.
        /// </summary>
        public Func<ISettings, ISecureSettings> SecureSettingsFactory { get; private set; }
    }
}
