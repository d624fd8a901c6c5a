/*
 * Checks that CrashReport writes an exception report as JSON to a crash file in a temporary folder
 * and delivers it to the reporting back ends. One back end is an HTTP report endpoint on a local
 * InternetServer; the other is App Center's Crashes. Each test builds a report with fixed product
 * details and an in-memory persistence. It registers a back end before calling ReportException,
 * then compares what was saved on disk with what the back end received. The moderation test moves
 * the persisted last-crash time to show that repeats are held back within the interval and let out
 * after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using CyreTro.Os.App.HttpClients;
using CyreTro.Xen;
using Internet;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using quariNia;
using quariNia.Interfaces;
using Xunit;

namespace AppTests.quariNia
{
    public class CrashReportTests
    {
        /// <summary>
        /// Holds LastCrashDateTime in memory only. It starts at default(DateTime), far in the past,
        /// so the first report in a test is not held back.
        /// </summary>
        private class Persistence : IPersistence
        {
            public DateTime LastCrashDateTime { get; set; }
        }

        private static CrashReport NewCrashReport(string aFolder, IPersistence aPersistence)
        {
            // The lambda supplies the main log text, which the saved report carries under
            // Logs.Log. The folder passed in becomes the FileSystem root where the crash file is
            // written.
            return new CrashReport("install-1", "user@mail.example", "user", "Kazoo", "4.1.0", aPersistence, new ohLog.Log(), () => "main log",
                EReleaseQuality.eRelease, new NetworkInfo(), new SystemInfo(EPlatform.Android), new FileSystem(aFolder),
                new ExceptionFormatter(), new CryptographyUtilities(), new FrameworkRuntime());
        }

        private static string NewFolder()
        {
            // A GUID in "N" format (32 hex digits, no hyphens) gives each report its own folder,
            // so file counts in one test are not disturbed by another.
            return Path.Combine(Path.GetTempPath(), "h6-crash-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Throwing and catching gives the exception a stack trace, which an exception that is only
        /// constructed lacks.
        /// </summary>
        private static Exception Thrown(string aMessage)
        {
            try
            {
                throw new InvalidOperationException(aMessage);
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>
        /// GETs the report path on the named host and parses the body as a JSON array of the
        /// reports the server has received so far. It blocks on Result.
        /// </summary>
        private static JArray Posted(InternetServer aServer, string aHost)
        {
            using (var client = new HttpClient())
            {
                return JArray.Parse(client.GetStringAsync(aServer.Url(aHost) + "api/report").Result);
            }
        }

        [Fact]
        public void ReportIsSavedToDiskAndPostedToTheCrashServer()
        {
            using (var server = new InternetServer())
            {
                var folder = NewFolder();
                var report = NewCrashReport(folder, new Persistence());
                // Reports are posted to the same host and path that Posted later reads from.
                report.AddPeldevioService(new HttpClientFactory(new DefaultMessageHandlerFactory()), server.Url("appreporting.example") + "api/report");

                report.ReportException(Thrown("boom"));

                // The crash file is named after the product passed to NewCrashReport plus
                // ".crash".
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(folder, "Kazoo.crash")));
                Assert.Equal("boom", (string)saved["ExceptionDetails"]["Message"]);
                Assert.Equal("main log", (string)saved["Logs"]["Log"]);
                var posted = Posted(server, "appreporting.example");
                Assert.Single(posted);
                Assert.Equal("4.1.0", (string)posted[0]["ProductInfo"]["Version"]);
                // Equal CallsiteChecksum values show that the saved copy and the posted copy come
                // from the same report.
                Assert.Equal((string)saved["ExceptionDetails"]["CallsiteChecksum"], (string)posted[0]["ExceptionDetails"]["CallsiteChecksum"]);
            }
        }

        [Fact]
        public void ReportWithinTheModerationIntervalIsHeldBack()
        {
            using (var server = new InternetServer())
            {
                var folder = NewFolder();
                var persistence = new Persistence();
                var report = NewCrashReport(folder, persistence);
                report.AddPeldevioService(new HttpClientFactory(new DefaultMessageHandlerFactory()), server.Url("crashreports.example") + "api/report");
                // A one-hour interval puts the second report, made straight after the first,
                // inside moderation.
                report.CrashReportModeration = TimeSpan.FromHours(1);

                report.ReportException(Thrown("first"));
                report.ReportException(Thrown("second"));

                // The held-back "second" report is neither posted nor written, so one post and one
                // file remain.
                Assert.Single(Posted(server, "crashreports.example"));
                Assert.Single(Directory.GetFiles(folder));

                // Once the interval has passed, the next report goes out again.
                persistence.LastCrashDateTime = DateTime.Now.AddHours(-2);
                // With the last crash set two hours back, "third" falls outside the interval. The
                // posts then read "first" and "third", and "second" never appears.
                report.ReportException(Thrown("third"));

                Assert.Equal(new[] { "first", "third" }, Posted(server, "crashreports.example").Select(p => (string)p["ExceptionDetails"]["Message"]));
                Assert.Equal(2, Directory.GetFiles(folder).Length);
            }
        }

        [Fact]
        public void AppCenterGetsTheCrashWithTheSavedReportAttached()
        {
            var folder = NewFolder();
            var report = NewCrashReport(folder, new Persistence());
            // Starts App Center with the Crashes module only, before the report registers its App
            // Center back end.
            AppCenter.Start("app-secret", typeof(Crashes));
            report.AddAppCenterService();
            var crash = Thrown("unhandled");

            report.ReportException(crash);
            // The runtime hands the same unhandled exception to the crash service.
            Crashes.Capture(crash);

            var watch = Stopwatch.StartNew();
            SentErrorReport sent;
            // Polls Crashes.Sent every 10 ms for up to 5 seconds, looking for the entry whose
            // exception is this very instance.
            while ((sent = Crashes.Sent.FirstOrDefault(s => s.Report.Exception == crash)) == null && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
            }
            Assert.NotNull(sent);
            // Exactly one JSON attachment is expected. Its UTF-8 bytes must match the crash file's
            // text exactly.
            var attachment = sent.Attachments.Single(a => a.ContentType == "application/json");
            Assert.Equal("Kazoo.crash.json", attachment.FileName);
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "Kazoo.crash")), Encoding.UTF8.GetString(attachment.Data));
        }
    }
}
