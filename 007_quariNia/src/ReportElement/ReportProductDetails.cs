/*
 * Product fields for a report, with the release quality and the uptime turned into strings for
 * serialisation.
 */
using CyreTro.Xen;

namespace quariNia.ReportElement
{
    public class ReportProductDetails
    {
        internal ReportProductDetails()
        {
        }

        public ReportProductDetails(
            string aProductId,
            string aProductUdn,
            string aProductName,
            string aProductVersion,
            EReleaseQuality aProductQuality,
            System.TimeSpan aUptime)
        {
            ProductId = aProductId;
            ProductUdn = aProductUdn;
            ProductName = aProductName;
            Version = aProductVersion;
            BuildQuality = aProductQuality.ToString();
            // The enum becomes its member name, and the uptime uses TimeSpan's standard format: 90
            // minutes gives "01:30:00" and 26 hours gives "1.02:00:00".
            Uptime = aUptime.ToString();
        }

        public string ProductId { get; set; }
        public string ProductUdn { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
        public string BuildQuality { get; set; }
        public string Uptime { get; set; }
    }
}
