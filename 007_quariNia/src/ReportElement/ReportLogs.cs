/*
 * Holds the primary log text and the named extra logs captured when the report is built; either
 * may be null.
 */
using System.Collections.Generic;

namespace quariNia.ReportElement
{
    public class ReportLogs
    {
        internal ReportLogs() { }

        public ReportLogs(string aLog, IDictionary<string, string> aAdditionalLogs)
        {
            Log = aLog;
            AdditionalLogs = aAdditionalLogs;
        }

        public string Log { get; set; }
        public IDictionary<string, string> AdditionalLogs { get; set; }
    }
}
