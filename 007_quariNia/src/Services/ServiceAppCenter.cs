/*
 * Connects this library to the AppCenter Crashes SDK instead of sending anything per exception.
 * The constructor requires AppCenter to be configured, then sets static Crashes callbacks: log
 * messages for send progress, an automatic Send confirmation, and attachments read from the
 * product's crash file. Because these are static SDK settings, each new instance adds another set
 * of log handlers and replaces the confirmation and attachment callbacks.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using quariNia.Interfaces;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using ohLog;
using CyreTro.Xen;
using ErrorReport = Microsoft.AppCenter.Crashes.ErrorReport;

namespace quariNia.Services
{
    internal class ServiceAppCenter : IReportingService
    {
        private readonly ILog log;
        private readonly string product;
        private readonly IFileSystem fileSystem;
        private readonly Func<DateTime> lastCrashTime;
        private readonly CancellationToken cancellationToken;

        public ServiceAppCenter(ILog log, IFileSystem fileSystem, CancellationToken cancellationToken, Func<DateTime> lastCrashTime, string product)
        {
            this.log = log;
            this.fileSystem = fileSystem;
            this.lastCrashTime = lastCrashTime;
            this.cancellationToken = cancellationToken;
            this.product = product;

            // This check runs before any callback is registered, so a failed construction leaves
            // Crashes untouched.
            if (!AppCenter.Configured)
            {
                throw new InvalidOperationException(
                    "AppCenter Crash Reporting service can't be configured if AppCenter has not been initialised first!");
            }

            ConfigureLogMessages();
            ConfigureSendLogic();
        }

        public EReportingService ServiceType => EReportingService.AppCenter;

        public bool OnException(Exception exception, ISystemReport crashReport)
        {
            // Uses neither argument; this service's work happens in the Crashes callbacks, so it
            // always reports success.
            return true;
        }

        private void ConfigureLogMessages()
        {
            Crashes.SendingErrorReport += (s, e) => { log.Write("AppCenter :: Sending error report: {0}", e.Report.Id); };
            Crashes.SentErrorReport += (s, e) => { log.Write("AppCenter :: Error report: {0} - Sent!", e.Report.Id); };
            Crashes.FailedToSendErrorReport += (s, e) => { log.Write("AppCenter :: Failed to send error report: {0}", e.Report.Id, e.Exception); };
        }

        private void ConfigureSendLogic()
        {
            // Confirms sending of each pending report to the App Center cloud
            Crashes.ShouldAwaitUserConfirmation = () =>
            {
                // Returning true makes the SDK wait for a confirmation, which this queued task
                // then supplies as Send, so reports go out without asking the user.
                Task.Run(() => { Crashes.NotifyUserConfirmation(UserConfirmation.Send); }, cancellationToken);

                return true;
            };

            Crashes.GetErrorAttachments = report => { return GetReportAttachments(report); };
        }

        private ErrorAttachmentLog[] GetReportAttachments(ErrorReport report)
        {
            var attachements = new ErrorAttachmentLog[0];
            var attachmentText = "Some random string of content that comes from the app...";

            // Blocks on the async storage calls. OpenIfExists targets the same "{product}.crash"
            // name the disk service requests, so whatever that file holds is attached.
            IFile attachment = fileSystem.CreateLocalApplicationStorage()
                .Result.CreateFileAsync($"{product}.crash", EFileSystemCollisionOption.OpenIfExists, default)
                .Result;

            if (attachment != null)
            {
                attachmentText = attachment.ReadAllTextAsync().Result;

                var b = System.Text.Encoding.UTF8.GetBytes(attachmentText);

                // An empty file yields no attachments. Otherwise a warning note goes alongside the
                // file's bytes as UTF-8 JSON, because the file may come from an earlier crash.
                if (!string.IsNullOrEmpty(attachmentText))
                {
                    attachements = new[]
                    {
                        ErrorAttachmentLog.AttachmentWithText("Warning: Attached file might not relate to this crash instance!", string.Empty),
                        ErrorAttachmentLog.AttachmentWithBinary(b, $"{product}.crash.json", "application/json"),
                    };
                }
            }

            return attachements;
        }

    }
}
