/*
 * Captures the network interfaces and the current network's addresses for a report. Failures are
 * absorbed: NotSupportedException and NotImplementedException silently, anything else with a log
 * entry. Properties not set before a failure stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ohLog;
using CyreTro.Xen;

namespace quariNia.ReportElement
{
    public class ReportNetworkDetails
    {
        public ReportNetworkDetails(INetworkInfo aNetworkInfo, ILog aLog)
        {
            try
            {
                // ToArray copies the list at build time, and if this call throws, Current is never
                // read. A null aNetworkInfo also ends up here, as a logged NullReferenceException.
                AvailableNetworks = aNetworkInfo.GetAllNetworkInterfaces().ToArray();

                var currentNetwork = aNetworkInfo.Current;

                if (currentNetwork != null)
                {
                    IPAddress = currentNetwork.IPAddress;
                    MacAddress = currentNetwork.MacAddress;
                    SubnetMask = currentNetwork.SubnetMask;
                }
            }
            catch (Exception e)
            {
                if (!(e is NotSupportedException) && !(e is NotImplementedException))
                {
                    aLog.Write($"Get Network Details, Exception: {e}");
                }
            }
        }

        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public IList<INetworkInfoModel> AvailableNetworks { get; set; }
    }
}
