// Stand-in for the Android OS starting the app: it creates the application object, keeps the process
// alive, and disposes the application on Ctrl+C or at the end of standard input. No app logic.
using System;
using System.Threading;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();

            var application = new global::KazooAndroid.KazooAndroid();
            Console.WriteLine("KazooAndroid started (Ctrl+C or end of input stops it)");

            stop.Wait();
            application.Dispose();
            Console.WriteLine("KazooAndroid stopped");
            return 0;
        }
    }
}
