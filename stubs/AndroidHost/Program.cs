// Stand-in for the Android OS starting the app (the README's start command):
//   dotnet run --project stubs/AndroidHost -- [--mocking] [--internet http://127.0.0.1:8780/] [--data <folder>]
// --mocking turns the app's mock network on (the mocking server on 127.0.0.1:12055); --internet sends
// the process's web requests to the Internet stand-in at that address; --data is the app's storage
// folder. Input lines "suspend" and "resume" move the app out of and back to the foreground; Ctrl+C
// or the end of input stops it. No app logic.
using System;
using System.IO;
using System.Threading;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "uk.co.peldevio.kazoo", "files");
            string internet = null;
            var mocking = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--mocking") mocking = true;
                else if (args[i] == "--internet" && i + 1 < args.Length) internet = args[++i];
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            var host = new Host(data, mocking, internet, Console.Out);
            Console.WriteLine("KazooAndroid started (data {0}; Ctrl+C or end of input stops it)", data);
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim() == "suspend") host.Suspend();
                    else if (line.Trim() == "resume") host.Resume();
                }
                stop.Set();
            }) { IsBackground = true }.Start();

            stop.Wait();
            host.Dispose();
            Console.WriteLine("KazooAndroid stopped");
            return 0;
        }
    }
}
