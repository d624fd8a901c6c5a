/*
 * Holds the Peldevio server URL, which is set once and validated in the constructor.
 */
using System;

namespace quariNia.Services
{
    internal class ServicePeldevioConfiguration
    {
        internal const string kDefaultCrashReportServerUrl = "http://crashreports.example/api/report";

        public ServicePeldevioConfiguration(string crashReportUrl = kDefaultCrashReportServerUrl)
        {
            // The default applies only when the argument is omitted; an explicit null or empty
            // string throws.
            if (string.IsNullOrEmpty(crashReportUrl))
            {
                throw new ArgumentException("Value can't be null or empty", nameof(crashReportUrl));
            }

            ServerUrl = crashReportUrl;
        }

        public string ServerUrl { get; private set; }
    }
}
