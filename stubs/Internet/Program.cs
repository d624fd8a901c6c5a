// Stand-in for the web services the app calls (streaming services, catalogue, vendor cloud):
// `dotnet run --project stubs/Internet -- --port 8780` serves them on 127.0.0.1 until end of input or Ctrl+C.
using System;
using System.Threading;

namespace Internet
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8780;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            using (var server = new InternetServer(port))
            {
                Console.WriteLine("Internet stand-in listening on " + server.BaseUrl);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
                stop.Wait();
            }
            return 0;
        }
    }
}
