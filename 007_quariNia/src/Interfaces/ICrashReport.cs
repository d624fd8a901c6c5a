/*
 * Public surface of CrashReport: the settable details copied into each report, the moderation
 * interval, the ReportException entry point, and the methods that register services. Values are
 * read when a report is built, not when they are assigned.
 */
using System;
using System.Collections.Generic;
using quariNia.Services;
using CyreTro.Os.App.HttpClients;
using CyreTro.Xen;

namespace quariNia.Interfaces
{
    public interface ICrashReport
    {
        string InstallId { get; set; }
        string Email { get; set; }
        string Username { get; set; }

        Dictionary<string, string> Options { get; set; }
        Func<string> PrimaryLog { get; set; }
        Func<Dictionary<string, string>> AdditionalLogs { get; set; }

        INetworkInfo Network { get; set; }

        TimeSpan CrashReportModeration { get; set; }
        
        string Product { get; set; }
        string Version { get; set; }
        EReleaseQuality BuildQuality { get; set; }

        void ReportException(Exception aException);

        void AddPeldevioService(IHttpClientFactory httpClientFactory, string quariNiaUrl = ServicePeldevioConfiguration.kDefaultCrashReportServerUrl);

        void AddAppCenterService();
    }
}
