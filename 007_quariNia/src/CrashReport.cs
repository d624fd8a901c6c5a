/*
 * Collects crash details into a SystemReport and hands it to a set of reporting services. The
 * constructor always registers a disk service, and AddPeldevioService and AddAppCenterService each
 * add at most one service of their kind. ReportException builds the report from the field values
 * at that moment, then ProcessReport asks ShouldSend whether the moderation window allows it. If
 * it does, ProcessReport runs every registered service's OnException on its own task and blocks
 * until all of them finish. The last-crash time kept in Persistence links one report's throttling
 * decision to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quariNia.Interfaces;
using quariNia.Services;
using ohLog;
using CyreTro.Os.App.HttpClients;
using CyreTro.Xen;
using Exception = System.Exception;

namespace quariNia
{
    public class CrashReport : ICrashReport
    {
        private readonly ILog log;
        private readonly ISystemInfo systemInfo;
        private readonly IFileSystem fileSystem;
        private readonly IExceptionFormatter exceptionFormatter;
        private readonly ICryptographyUtilities cryptographyUtilities;
        private readonly IFrameworkRuntime frameworkRuntime;
        /// <summary>
        /// ProcessReport sizes its task array from this list's Count and then iterates the list.
        /// </summary>
        private readonly List<IReportingService> reportingServices;
        /// <summary>
        /// Its token is handed to every service task that ProcessReport starts and to the AppCenter
        /// service.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        private string installId;
        private string email;
        private string username;
        private string product;
        private string version;
        private INetworkInfo networkInfo;
        /// <summary>
        /// Set once at construction; GenerateSystemReport reports the time elapsed since then as
        /// uptime.
        /// </summary>
        private DateTime startTime;
        private EReleaseQuality buildQuality;

        private Func<string> primaryLog;
        private Func<Dictionary<string, string>> additionalLogs;
        private Dictionary<string, string> options;
        /// <summary>
        /// Minimum gap between sent reports. TimeSpan.Zero, the default, turns throttling off (see
        /// ShouldSend).
        /// </summary>
        private TimeSpan crashReportModerationTimeout;

        private IPersistence persistance;

        public CrashReport(
            string installId,
            string email,
            string username,
            string product,
            string version,
            IPersistence persistance,
            ILog log,
            Func<string> primaryLog,
            EReleaseQuality buildQuality,
            INetworkInfo networkInfo,
            ISystemInfo systemInfo,
            IFileSystem fileSystem,
            IExceptionFormatter exceptionFormatter,
            ICryptographyUtilities cryptographyUtilities,
            IFrameworkRuntime frameworkRuntime
            )
        {
            this.installId = installId;

            this.email = email;
            this.username = username;

            this.product = product;
            this.version = version;
            this.persistance = persistance;
            this.systemInfo = systemInfo;
            this.fileSystem = fileSystem;
            this.exceptionFormatter = exceptionFormatter;
            this.cryptographyUtilities = cryptographyUtilities;
            this.frameworkRuntime = frameworkRuntime;
            // Every service created by this class receives this derived logger, so their messages
            // all go through it.
            this.log = log.With("Source", "CrashReporter");

            this.buildQuality = buildQuality;

            this.startTime = DateTime.Now;
            this.networkInfo = networkInfo;

            this.primaryLog = primaryLog;

            crashReportModerationTimeout = TimeSpan.Zero;

            reportingServices = new List<IReportingService>();
            cancellationTokenSource = new CancellationTokenSource();

            // The disk service keeps the product string it gets here, so a later Product
            // assignment does not change the file name it writes under.
            var diskService = new DiskService(this.log, this.fileSystem, this.product);

            reportingServices.Add(diskService);
        }

        public TimeSpan CrashReportModeration
        {
            get { return crashReportModerationTimeout; }
            set { crashReportModerationTimeout = value; }
        }

        public INetworkInfo Network
        {
            get { return networkInfo; }
            set { networkInfo = value; }
        }

        public IPersistence Persistence
        {
            get { return persistance; }
            set { persistance = value; }
        }

        public string Product
        {
            get { return product; }
            set
            {
                product = value;
                log.Write($"Product: {product}");
            }
        }

        public string Version
        {
            get { return version; }
            set
            {
                version = value;
                log.Write($"Version: v{version}");
            }
        }

        public EReleaseQuality BuildQuality
        {
            get { return buildQuality; }
            set { buildQuality = value; }
        }

        public string InstallId
        {
            get { return installId; }
            set { installId = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        public Dictionary<string, string> Options
        {
            get { return options; }
            set { options = value; }
        }

        public Func<string> PrimaryLog
        {
            get { return primaryLog; }
            set { primaryLog = value; }
        }

        public Func<Dictionary<string, string>> AdditionalLogs
        {
            get { return additionalLogs; }
            set { additionalLogs = value; }
        }

        // Adds Peldevio crash reporting service
        public void AddPeldevioService(IHttpClientFactory httpClientFactory, string peldevioCrashReporUrl = ServicePeldevioConfiguration.kDefaultCrashReportServerUrl)
        {
            // Guards against duplicates: a second call, even with another URL, keeps the first
            // Peldevio service.
            if (!reportingServices.Any(v => v.ServiceType == EReportingService.Peldevio))
            {
                // An explicit null or empty URL makes the configuration constructor throw
                // ArgumentException before anything is registered.
                var peldevioConfig = new ServicePeldevioConfiguration(peldevioCrashReporUrl);
                var peldevioService = new ServicePeldevio(log, peldevioConfig, httpClientFactory);

                reportingServices.Add(peldevioService);
            }
        }

        // Adds Microsoft AppCenter service - https://docs.microsoft.com/en-gb/azure/app-center/sdk/app-analytics/ios
        public void AddAppCenterService()
        {
            if (!reportingServices.Any(v => v.ServiceType == EReportingService.AppCenter))
            {
                // ServiceAppCenter throws InvalidOperationException unless AppCenter is already
                // configured. The lambda reads Persistence on each call, so it sees a later
                // Persistence assignment.
                var appCenterService = new ServiceAppCenter(log, fileSystem, cancellationTokenSource.Token, () => Persistence.LastCrashDateTime, product);

                reportingServices.Add(appCenterService);
            }
        }

        public void ReportException(Exception e)
        {
            // The report is built before throttling is checked, so its data is gathered even when
            // ShouldSend then drops it.
            var crashReport = GenerateCrashReport(e);

            ProcessReport(e, crashReport);
        }

        internal bool ShouldSend(ISystemReport systemReport)
        {
            var shouldSendCrash = false;

            var timeNow = DateTime.Now;

            var lastCrashTime = DateTime.MinValue;

            try
            {
                // A Persistence that cannot store a time may throw NotSupportedException or
                // NotImplementedException. lastCrashTime then stays DateTime.MinValue, the gap
                // becomes huge and the report is sent. Any other exception propagates out of
                // ReportException.
                lastCrashTime = persistance.LastCrashDateTime;
            }
            catch (NotSupportedException) { }
            catch (NotImplementedException) { }

            // Example: with a 10-minute moderation, a crash 4 minutes after the last sent one
            // gives 4 < 10, so it is dropped and the stored time is left alone. A crash 12 minutes
            // after is sent and becomes the new last time. The comparison is strict, so a gap of
            // exactly 10 minutes is dropped.
            if (crashReportModerationTimeout == TimeSpan.Zero || timeNow.Subtract(lastCrashTime) > crashReportModerationTimeout)
            {
                shouldSendCrash = true;
                try
                {
                    // Only sent reports update the stored time, so suppressed crashes never extend
                    // the window.
                    persistance.LastCrashDateTime = timeNow;
                }
                catch (NotSupportedException) { }
                catch (NotImplementedException) { }
            }

            return shouldSendCrash;
        }

        internal SystemReport GenerateCrashReport(Exception exception)
        {
            return GenerateSystemReport(EReportType.Exception, string.Empty, exception);
        }

        /// <summary>
        /// Builds each element from the fields as they are at call time. The log delegates run
        /// here, on the reporting thread, and a null delegate yields a null log. Exceptions from
        /// the system details or the log delegates propagate, while the network and exception
        /// details handle their own failures.
        /// </summary>
        internal SystemReport GenerateSystemReport(EReportType reportType, string comment, Exception exception)
        {
            return new SystemReport(
                reportType,
                EReportSource.Application,
                comment,
                new ReportElement.ReportUserDetails(email, username, email, options),
                new ReportElement.ReportProductDetails(installId, product, product, version, buildQuality, DateTime.Now - startTime),
                new ReportElement.ReportSystemDetails(systemInfo, frameworkRuntime),
                new ReportElement.ReportNetworkDetails(networkInfo, log),
                new ReportElement.ReportLogs(primaryLog != null ? primaryLog() : null, additionalLogs != null ? additionalLogs() : null),
                new ReportElement.ReportExceptionDetails(exceptionFormatter, cryptographyUtilities, exception),
                log);
        }

        /// <summary>
        /// Calls the services only when ShouldSend allows, starts one Task.Run per service, and
        /// blocks the caller until every task ends.
        /// </summary>
        private void ProcessReport(Exception cause, ISystemReport crashReport)
        {
            var i = 0;
            var allTasks = new Task[reportingServices.Count];

            if (ShouldSend(crashReport))
            {
                foreach (var service in reportingServices)
                {
                    // Since C# 5 each foreach iteration has its own loop variable, so each lambda
                    // captures its own service.
                    allTasks[i++] = Task.Run(() => { return service.OnException(cause, crashReport); }, cancellationTokenSource.Token);
                }

                try
                {
                    // WaitAll waits for every task, even when some fail, and then throws a single
                    // AggregateException. The catch logs it, so a failing service never throws out
                    // of ReportException.
                    Task.WaitAll(allTasks);
                }
                catch (Exception e)
                {
                    log.Write("One or more of the services failed to process lanrerio.", e);
                }
            }
        }
    }
}
