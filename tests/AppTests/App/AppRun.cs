using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Mocking;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using ohLog;
using Xunit;

namespace AppTests.App
{
    /// <summary>
    /// The app run in this process as the README's start command runs it: the Internet stand-in, then
    /// stubs/AndroidHost's Host (KazooAndroid.OnCreate, mocking on, data in a temp folder, the
    /// process's web requests sent to the stand-in), which shows KazooViewModel.
    ///
    ///   using (var run = new AppRun())
    ///   {
    ///       var main = run.Shown&lt;KazooViewModel&gt;();                 // waits for the presenter to show one
    ///       run.Mock("network add player p1 Kitchen Kazoo\nwait");       // script to the mocking server (127.0.0.1:12055); fails unless Success
    ///       run.On(() => main.CommandRooms.Execute(null));             // runs on the app's watchable thread (On(() => value) returns it)
    ///       var rooms = run.Shown&lt;RoomsViewModel&gt;();
    ///       run.Until(() => rooms.Rooms.Any(r => r.Name == "Kitchen"), "Kitchen listed");  // polled on the app's thread, 10 s
    ///   }
    /// Also: run.Model (IModel), run.Internet (Url(host), Service&lt;T&gt;()), run.Host (Presenter.Shown, Suspend,
    /// Resume), run.Output (what the host printed), run.DataFolder, run.Log; run.MockResult(script) gives the
    /// server's answer without checking it. new AppRun(folder) starts on an existing data folder and leaves it;
    /// new AppRun(aMocking: false) starts without mocking (the app's own update, ticket and registration clients).
    /// Dispose stops the app (the mocking port is free again), the stand-in, and deletes a temp folder.
    /// The mocking port is one per machine: a start first waits until no other run (in any test process) holds it.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        private const int kTimeoutMs = 10000;
        private readonly bool iOwnsFolder;
        private readonly StringWriter iOutput = new StringWriter();
        private readonly FileStream iPortLock;
        private MockingClient iMockingClient;

        public AppRun(string aDataFolder = null, bool aMocking = true)
        {
            iOwnsFolder = aDataFolder == null;
            DataFolder = aDataFolder ?? Path.Combine(Path.GetTempPath(), "kazoo-app-" + Guid.NewGuid().ToString("N"));
            iPortLock = LockMockingPort();
            WaitForMockingPort();
            Internet = new Internet.InternetServer();
            try
            {
                Host = new AndroidHost.Host(DataFolder, aMocking, Internet.BaseUrl, TextWriter.Synchronized(iOutput));
            }
            catch
            {
                Internet.Dispose();
                iPortLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Test processes running side by side take turns: the lock file is held while the app runs.
        /// </summary>
        private static FileStream LockMockingPort()
        {
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                try
                {
                    return new FileStream(Path.Combine(Path.GetTempPath(), "kazoo-mocking-port.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static void WaitForMockingPort()
        {
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (true)
            {
                try
                {
                    var probe = new TcpListener(IPAddress.Loopback, (int)MockingServer.kDefaultPort);
                    probe.Start();
                    probe.Stop();
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string DataFolder { get; }

        public Internet.InternetServer Internet { get; }

        public AndroidHost.Host Host { get; }

        public IModel Model => Mvx.Resolve<IModel>();

        public ILog Log => Mvx.Resolve<ILog>();

        public string Output => iOutput.ToString();

        public MockingResult MockResult(string aScript)
        {
            iMockingClient = iMockingClient ?? new MockingClient("127.0.0.1", MockingServer.kDefaultPort, Log);
            return iMockingClient.Execute(aScript.Replace("\r", ""), 30000);
        }

        public void Mock(string aScript)
        {
            var result = MockResult(aScript);
            Assert.True(result.Success, result.Message);
        }

        public void On(Action aAction)
        {
            Mvx.Resolve<IWatchableThread>().Execute(aAction);
        }

        public T On<T>(Func<T> aFunc)
        {
            var value = default(T);
            On(() => { value = aFunc(); });
            return value;
        }

        public void Until(Func<bool> aCondition, string aWhat, int aTimeoutMs = kTimeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(aTimeoutMs);
            while (!On(aCondition))
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + aWhat + string.Concat(Output.Split('\n').Where(l => l.StartsWith("failed to show")).Select(l => "; " + l)));
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The latest view model of type T on screen (matching aWhere), once the presenter shows one.
        /// </summary>
        public T Shown<T>(Func<T, bool> aWhere = null) where T : class, IMvxViewModel
        {
            T found = null;
            Until(() => (found = Host.Presenter.Shown.OfType<T>().LastOrDefault(v => aWhere == null || aWhere(v))) != null, typeof(T).Name + " shown");
            return found;
        }

        public void Dispose()
        {
            try
            {
                Host.Dispose();
                Internet.Dispose();
                if (iOwnsFolder)
                {
                    try { Directory.Delete(DataFolder, true); } catch (IOException) { }
                }
            }
            finally
            {
                iPortLock.Dispose();
            }
        }
    }
}
