/*
 * Copies operating system, machine, locale and runtime details once, when the report is built.
 * Nothing here catches, so a throwing ISystemInfo or IFrameworkRuntime member stops report
 * generation.
 */
using System.Globalization;
using CyreTro.Xen;

namespace quariNia.ReportElement
{
    public class ReportSystemDetails
    {
        internal ReportSystemDetails()
        {
        }

        public ReportSystemDetails(ISystemInfo aSystemInfo, IFrameworkRuntime aFrameworkRuntime)
        {
            ServicePack = aSystemInfo.ServicePack;
            Platform = aSystemInfo.Platform.ToString();
            VersionString = aSystemInfo.VersionString;
            ComputerName = aSystemInfo.ComputerName;
            // This is the culture of the thread that calls ReportException, for example "en-GB".
            Locale = CultureInfo.CurrentCulture.ToString();
            RuntimeVersion = aFrameworkRuntime.VersionString;
        }

        public string ComputerName { get; set; }
        public string Platform { get; set; }
        public string VersionString { get; set; }
        public string ServicePack { get; set; }
        public string Locale { get; set; }
        public string RuntimeVersion { get; set; }
    }
}
