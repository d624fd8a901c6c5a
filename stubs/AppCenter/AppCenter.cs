// Stand-in for the App Center SDK core (Microsoft.AppCenter): starting it with its services marks it
// configured and starts each service. Nothing is sent anywhere.
using System;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object iLock = new object();

        public static bool Configured { get; private set; }

        public static void Start(string aAppSecret, params Type[] aServices)
        {
            lock (iLock)
            {
                Configured = true;
                if (aServices.Contains(typeof(Crashes.Crashes)))
                {
                    Crashes.Crashes.Start();
                }
            }
        }
    }
}
