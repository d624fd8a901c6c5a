/*
 * Assembles the report elements into one object, and Newtonsoft.Json serialises its public
 * properties as the report body. Enum values are stored as their names, so EReportType.Exception
 * becomes "Exception". Every constructed report carries ReportVersion 1.
 */
using Newtonsoft.Json;

namespace quariNia
{
    using System;
    using ohLog;
    using CyreTro.Xen;
    using ReportElement;

    public enum EReportSource
    {
        Device,
        Application
    }

    public enum EReportType
    {
        Exception,
        Assertion,
        Enhancement,
        Defect
    }

    public class SystemReport : Interfaces.ISystemReport
    {
        const uint kVersion = 1;
        static ILog iLog;

        public SystemReport()
        {
            // The full constructor chains here, so ReportVersion is set for reports built either
            // way.
            ReportVersion = kVersion;
        }

        public SystemReport(
            EReportType aReportType, EReportSource aReportSource, string aComments,
            ReportUserDetails aUserInfo, ReportProductDetails aProductInfo, ReportSystemDetails aSystemInfo,
            ReportNetworkDetails aNetworkInfo, ReportLogs aLogs,
            ReportExceptionDetails aException, ILog aLog)
            : this()
        {
            iLog = aLog;

            ReportType = aReportType.ToString();
            ReportSource = aReportSource.ToString();

            ExceptionDetails = aException;

            Comments = aComments;

            UserInfo = aUserInfo;
            ProductInfo = aProductInfo;
            SystemInfo = aSystemInfo;
            NetworkInfo = aNetworkInfo;
            Logs = aLogs;
        }

        public string ReportSource { get; set; }
        public uint ReportVersion { get; set; }
        public string ReportType { get; set; }

        public ReportProductDetails ProductInfo { get; set; }
        public string Comments { get; set; }
        public ReportUserDetails UserInfo { get; set; }
        public ReportSystemDetails SystemInfo { get; set; }
        public ReportNetworkDetails NetworkInfo { get; set; }
        public ReportExceptionDetails ExceptionDetails { get; set; }

        public ReportLogs Logs { get; set; }

        public string ToJson()
        {
            // Uses default serializer settings: every public property is written, nested elements
            // included, and null values appear as JSON nulls.
            return JsonConvert.SerializeObject(this);
        }
    }
}
