/*
 * Builds the app's device-network stack for tests on a single WatchableThread and lets tests reach
 * it from other threads. Topology1 to Topology6 are chained on one network, and the house and
 * media are created on the thread from the sixth layer's rooms. Scripts run through a mockable
 * named network that adds and removes injector devices. Wait, Do, Read and Until move work onto
 * the thread and poll for conditions, stopping early on any exception the thread reported. Support
 * implements ISupport by forwarding logging and threading to the log and thread, and answers the
 * other members with null, a fixed name or nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.Os.Support;
using CyreTro.Tcp;
using CyreTro.Xen;
using ohLog;

namespace AppTests.Rooms
{
    /// <summary>
    /// The device network as the app builds it (network, topology layers, house, media) on its own
    /// watchable thread, with the mocking server's "network" mockable; stand-in devices come by script.
    /// </summary>
    internal sealed class RoomsNetwork : IDisposable
    {
        private readonly List<IDisposable> iLayers = new List<IDisposable>();
        private readonly List<IInjectorDevice> iDevices = new List<IInjectorDevice>();
        private readonly List<Exception> iErrors = new List<Exception>();
        private readonly Mockable iMockable = new Mockable();

        public RoomsNetwork()
        {
            // Exceptions thrown on the watchable thread are collected here instead of being
            // thrown; Until reports them.
            Thread = new WatchableThread(e => iErrors.Add(e));
            var support = new Support(Thread, Log);
            NetworkSupport = support;
            Network = new TopologyNetwork(Thread, 100, support);
            var t1 = new Topology1(Network, support);
            var t2 = new Topology2(t1, support);
            var t3 = new Topology3(t2, support);
            var t4 = new Topology4(t3, support);
            var t5 = new Topology5(t4, support);
            var t6 = new Topology6(t5, support);
            // Stored from the top layer down, so Dispose tears each layer down before the one it
            // sits on.
            iLayers.AddRange(new IDisposable[] { t6, t5, t4, t3, t2, t1 });
            // House and media are made on the watchable thread; until this has run, both are null.
            Thread.Execute(() =>
            {
                House = new StandardHouse(Network, t6.Rooms, Log);
                Media = new StandardMedia(Network, Log);
            });
            // The script's network commands add and remove devices; each device is kept in
            // iDevices so Wait can poll it, and is also added to or removed from the network.
            iMockable.Add("network", new InjectorMock(Network, null, d =>
            {
                iDevices.Add(d);
                Network.Add(d);
            }, d =>
            {
                iDevices.Remove(d);
                Network.Remove(d);
            }, Log));
        }

        public WatchableThread Thread { get; }
        public TopologyNetwork Network { get; }
        public ISupport NetworkSupport { get; }
        public ILog Log { get; } = new Log();
        public StandardHouse House { get; private set; }
        public StandardMedia Media { get; private set; }
        public ITagManager Tags { get; } = new TagManager();

        public void Run(string aScript)
        {
            // Wait is passed in so the script's wait command runs the settle loop below.
            new MockableScriptRunner().Run(Wait, new StringReader(aScript), iMockable);
        }

        /// <summary>
        /// As the mocking server waits: until every device has settled on two passes in a row.
        /// </summary>
        public void Wait()
        {
            var settled = 0;
            while (settled < 2)
            {
                // An empty Execute lets work already queued on the thread run before the devices
                // are polled.
                Thread.Execute(() => { });
                // Any busy device resets the count, so two passes in a row must both find every
                // device settled; with no devices, two passes are enough.
                settled = Read(() => iDevices.All(d => d.Wait())) ? settled + 1 : 0;
            }
        }

        public void Do(Action aAction)
        {
            Thread.Execute(aAction);
        }

        public T Read<T>(Func<T> aRead)
        {
            var result = default(T);
            // Relies on Execute returning only after the action has run on the thread, so result
            // is set by the time it is returned.
            Thread.Execute(() => result = aRead());
            return result;
        }

        public void Until(Func<bool> aCondition)
        {
            // Polls every 10 ms for up to 5 seconds; any error collected from the thread ends the
            // wait at once and is put into the TimeoutException message.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!Read(aCondition))
            {
                if (DateTime.UtcNow > deadline || iErrors.Any())
                {
                    throw new TimeoutException("Condition not met. " + string.Join("; ", iErrors));
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        public IStandardRoom Room(string aName)
        {
            // First throws if no available room has that name yet.
            return Read(() => House.RoomsAvailable.Values.First(r => r.Name == aName));
        }

        public Task<List<T>> ReadAll<T>(IWatchableSnapshot<T> aSnapshot)
        {
            var tcs = new TaskCompletionSource<List<T>>();
            // Reads the whole snapshot, index 0 to Total, in one call; the task completes when the
            // read callback fires.
            aSnapshot.Read(0, aSnapshot.Total, CancellationToken.None, f => tcs.SetResult(f.Data.ToList()));
            return tcs.Task;
        }

        public void Dispose()
        {
            // Torn down in reverse order of construction: media and house, then the layers from
            // the top down, then the network and finally the thread they run on.
            Media.Dispose();
            House.Dispose();
            iLayers.ForEach(l => l.Dispose());
            Network.Dispose();
            Thread.Dispose();
        }

        private sealed class Support : ISupport
        {
            private readonly IWatchableThread iThread;
            private readonly ILog iLog;

            public Support(IWatchableThread aThread, ILog aLog)
            {
                iThread = aThread;
                iLog = aLog;
            }

            public void Write(string aMessage) { iLog.Write(aMessage); }
            public ILog With(string aNamespace, object aMethod) { return iLog.With(aNamespace, aMethod); }
            public ILogPrepender LogPrepender { get { return iLog.LogPrepender; } }
            /// <summary>
            /// Assert checks that the caller is on the watchable thread.
            /// </summary>
            public void Assert() { iThread.Assert(); }
            public void Schedule(Action aAction) { iThread.Schedule(aAction); }
            public void Execute(Action aAction) { iThread.Execute(aAction); }
            /// <summary>
            /// Update, imaging, HTTP, file, folder and host services answer null, and the tracking,
            /// reporting, watchdog and suspend calls do nothing.
            /// </summary>
            public JsonValue SystemUpdate() { return null; }
            public JsonValue SystemUpdateInfo() { return null; }
            public void WatchdogFired(string aType) { }
            public IImagingHelper ImagingHelper { get { return null; } }
            public void Track(string aId, IDictionary<string, string> aData) { }
            public void Track(string aId, string aKey, string aValue) { }
            public void Report(Exception aException, Dictionary<string, string> aData) { }
            public string DataRoot { get { return null; } }
            public string AppRoot { get { return null; } }
            public ISupportHttpServer HttpServer { get { return null; } }
            public ILocalisedTextProvider LocalisedTextProvider { get { return null; } }
            public ISupportMediaNetwork MediaNetwork { get { return null; } }
            public IFolderWatcherManager FolderWatcherManager { get { return null; } }
            public IHostServices HostServices { get { return null; } }
            public IWatchableSetting<bool> EnableFolderWatching { get { return null; } }
            public IFileSystem FileSystem { get { return null; } }
            /// <summary>
            /// A fixed machine name.
            /// </summary>
            public string MachineName { get { return "test"; } }
            public IHttpFrameworkFactory HttpFrameworkFactory { get { return null; } }
            public IHttpWatchdogFactory HttpWatchdogFactory { get { return null; } }
            public ITcpServerFactory TcpServerFactory { get { return null; } }
            public void Suspend() { }
            public void Resume() { }
            public void Dispose() { }
        }
    }
}
