// Stand-in for the App Center crash service (Microsoft.AppCenter.Crashes): once started it takes each
// unhandled exception as an error report, asks the app for confirmation and attachments the way the
// SDK does, and records what would have been sent (Sent) instead of sending it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation
    {
        DontSend,
        Send,
        AlwaysSend
    }

    public delegate bool ShouldAwaitUserConfirmationCallback();

    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public class ErrorReport
    {
        internal ErrorReport(Exception aException)
        {
            Id = Guid.NewGuid().ToString();
            Exception = aException;
            AppErrorTime = DateTimeOffset.Now;
        }

        public string Id { get; }
        public Exception Exception { get; }
        public DateTimeOffset AppErrorTime { get; }
    }

    public class ErrorAttachmentLog
    {
        private ErrorAttachmentLog(byte[] aData, string aFileName, string aContentType)
        {
            Data = aData;
            FileName = aFileName;
            ContentType = aContentType;
        }

        public byte[] Data { get; }
        public string FileName { get; }
        public string ContentType { get; }

        public static ErrorAttachmentLog AttachmentWithText(string aText, string aFileName)
        {
            return new ErrorAttachmentLog(System.Text.Encoding.UTF8.GetBytes(aText ?? string.Empty), aFileName, "text/plain");
        }

        public static ErrorAttachmentLog AttachmentWithBinary(byte[] aData, string aFileName, string aContentType)
        {
            return new ErrorAttachmentLog(aData, aFileName, aContentType);
        }
    }

    public class ErrorReportEventArgs : EventArgs
    {
        internal ErrorReportEventArgs(ErrorReport aReport)
        {
            Report = aReport;
        }

        public ErrorReport Report { get; }
    }

    public class FailedToSendErrorReportEventArgs : ErrorReportEventArgs
    {
        internal FailedToSendErrorReportEventArgs(ErrorReport aReport, Exception aException) : base(aReport)
        {
            Exception = aException;
        }

        public Exception Exception { get; }
    }

    public delegate void SendingErrorReportEventHandler(object sender, ErrorReportEventArgs e);
    public delegate void SentErrorReportEventHandler(object sender, ErrorReportEventArgs e);
    public delegate void FailedToSendErrorReportEventHandler(object sender, FailedToSendErrorReportEventArgs e);

    /// <summary>A report as the crash service would have received it.</summary>
    public class SentErrorReport
    {
        internal SentErrorReport(ErrorReport aReport, IReadOnlyList<ErrorAttachmentLog> aAttachments)
        {
            Report = aReport;
            Attachments = aAttachments;
        }

        public ErrorReport Report { get; }
        public IReadOnlyList<ErrorAttachmentLog> Attachments { get; }
    }

    public class Crashes
    {
        private static readonly object iLock = new object();
        private static readonly List<ErrorReport> iPending = new List<ErrorReport>();
        private static readonly List<SentErrorReport> iSent = new List<SentErrorReport>();
        private static bool iStarted;
        private static bool iAlwaysSend;

        public static event SendingErrorReportEventHandler SendingErrorReport;
        public static event SentErrorReportEventHandler SentErrorReport;
        public static event FailedToSendErrorReportEventHandler FailedToSendErrorReport;

        public static ShouldAwaitUserConfirmationCallback ShouldAwaitUserConfirmation { get; set; }

        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        /// <summary>Every report the service has taken (what the real SDK would have uploaded).</summary>
        public static IReadOnlyList<SentErrorReport> Sent
        {
            get { lock (iLock) { return iSent.ToList(); } }
        }

        internal static void Start()
        {
            if (!iStarted)
            {
                iStarted = true;
                // The report is built and handled at once, inside the crashing process, from
                // AppDomain.UnhandledException; the App Center SDK instead saves the crash and
                // processes and sends it when the app next starts, so its confirmation and
                // attachment callbacks run at that later launch.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Capture(e.ExceptionObject as Exception);
            }
        }

        /// <summary>
        /// Takes an unhandled exception as a report: sent at once, or held until the app confirms
        /// when its ShouldAwaitUserConfirmation answers true.
        /// </summary>
        internal static void Capture(Exception aException)
        {
            var report = new ErrorReport(aException);
            var shouldAwait = ShouldAwaitUserConfirmation;
            if (!iAlwaysSend && shouldAwait != null && shouldAwait())
            {
                lock (iLock)
                {
                    iPending.Add(report);
                }
                return;
            }
            Send(report);
        }

        public static void NotifyUserConfirmation(UserConfirmation aConfirmation)
        {
            List<ErrorReport> pending;
            lock (iLock)
            {
                pending = iPending.ToList();
                iPending.Clear();
                // AlwaysSend lasts only as long as this process here, held in a static field; the
                // SDK stores that choice, so later launches send reports without asking.
                iAlwaysSend |= aConfirmation == UserConfirmation.AlwaysSend;
            }
            if (aConfirmation != UserConfirmation.DontSend)
            {
                pending.ForEach(Send);
            }
        }

        private static void Send(ErrorReport aReport)
        {
            var sender = typeof(Crashes);
            SendingErrorReport?.Invoke(sender, new ErrorReportEventArgs(aReport));
            IReadOnlyList<ErrorAttachmentLog> attachments;
            try
            {
                var getAttachments = GetErrorAttachments;
                attachments = (getAttachments != null ? getAttachments(aReport) : null)?.ToList() ?? new List<ErrorAttachmentLog>();
            }
            catch (Exception e)
            {
                // Nothing is uploaded, so this event comes only from a GetErrorAttachments
                // callback that throws; in the SDK it is raised when sending the report fails.
                FailedToSendErrorReport?.Invoke(sender, new FailedToSendErrorReportEventArgs(aReport, e));
                return;
            }
            lock (iLock)
            {
                iSent.Add(new SentErrorReport(aReport, attachments));
            }
            SentErrorReport?.Invoke(sender, new ErrorReportEventArgs(aReport));
        }
    }
}
