/*
 * Shape of a complete crash report; the disk and Peldevio services take only this interface and
 * store or send whatever ToJson returns.
 */
using quariNia.ReportElement;

namespace quariNia.Interfaces
{
    public interface ISystemReport
    {
        string ToJson();
        string ReportSource { get; set; }
        uint ReportVersion { get; set; }
        string ReportType { get; set; }
        ReportProductDetails ProductInfo { get; set; }
        string Comments { get; set; }
        ReportUserDetails UserInfo { get; set; }
        ReportSystemDetails SystemInfo { get; set; }
        ReportNetworkDetails NetworkInfo { get; set; }
        ReportExceptionDetails ExceptionDetails { get; set; }

        ReportLogs Logs { get; set; }
    }
}
