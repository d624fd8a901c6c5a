// Stand-in for ohAutoUpdate: reads the application's update feed (releases, each a version with a
// quality, notes and a package for each platform), offers the newest release above the running
// version at the desired quality or better, downloads its package into local storage with progress,
// and hands the downloaded package on as applied (the platform installer's part is not played).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Xen;
using Newtonsoft.Json.Linq;
using ohAutoUpdate.Interfaces;
using ohLog;

namespace ohAutoUpdate.Interfaces
{
    public interface IAutoUpdate
    {
        event EventHandler<EventArgsUpdateAvailability> EventUpdateAvailabilityChanged;
        event EventHandler EventUpdateProgress;
        event EventHandler EventUpdateFailed;

        EReleaseQuality DesiredQuality { set; }
        uint UpdateProgress { get; }

        void SetUri(string aUri);
        AutoUpdateInfo CheckForUpdate();
        Task DownloadUpdate(AutoUpdateInfo aInfo);
        bool ApplyUpdate(AutoUpdateInfo aInfo, CancellationToken aCancellationToken);
    }
}

namespace ohAutoUpdate
{
    public class AutoUpdateInfo
    {
        public AutoUpdateInfo(string aName, string aVersion, Uri aUriPackage, Uri aUriHistory, EReleaseQuality aQuality, bool aIsMandatory, string[] aNotes)
        {
            Name = aName;
            Version = aVersion;
            UriPackage = aUriPackage;
            UriHistory = aUriHistory;
            Quality = aQuality;
            IsMandatory = aIsMandatory;
            Notes = aNotes;
        }

        public string Name { get; }
        public string Version { get; }
        public Uri UriPackage { get; }
        public Uri UriHistory { get; }
        public EReleaseQuality Quality { get; }
        public bool IsMandatory { get; }
        public string[] Notes { get; }
    }

    public class EventArgsUpdateAvailability : EventArgs
    {
        public EventArgsUpdateAvailability(AutoUpdateInfo aInfo)
        {
            Info = aInfo;
        }

        /// <summary>The update now on offer, or null when there is none.</summary>
        public AutoUpdateInfo Info { get; }
    }

    /// <summary>
    /// Once started, checks the feed at once and then hourly, and again whenever the feed or the
    /// desired quality changes, raising EventUpdateAvailabilityChanged when the offer changes.
    /// </summary>
    public class AutoUpdate : IAutoUpdate, IDisposable
    {
        private static readonly TimeSpan kCheckInterval = TimeSpan.FromHours(1);
        private static readonly HttpClient iClient = new HttpClient();

        private readonly object iLock = new object();
        private readonly IFileSystem iFileSystem;
        private readonly ILog iLog;
        private readonly ISystemInfo iSystemInfo;
        private readonly IHttpUtility iHttpUtility;
        private readonly Version iCurrentVersion;
        private readonly string iProduct;
        private readonly Timer iTimer;
        private string iFeedUri;
        private EReleaseQuality iDesiredQuality;
        private AutoUpdateInfo iOffered;
        private string iDownloadedPath;
        private bool iStarted;
        private bool iDisposed;

        public AutoUpdate(IFileSystem aFileSystem, ILog aLog, ISystemInfo aSystemInfo, IFrameworkRuntime aFrameworkRuntime, IHttpUtility aHttpUtility,
            EReleaseQuality aCurrentQuality, Version aCurrentVersion, string aProduct, string aFeedUri, EReleaseQuality aDesiredQuality)
        {
            iFileSystem = aFileSystem;
            iLog = aLog;
            iSystemInfo = aSystemInfo;
            iHttpUtility = aHttpUtility;
            iCurrentVersion = aCurrentVersion;
            iProduct = aProduct;
            iFeedUri = aFeedUri;
            iDesiredQuality = aDesiredQuality;
            iTimer = new Timer(_ => CheckAndNotify());
        }

        public static string DefaultFeedLocation(string aApplication)
        {
            return "https://cloud.vendor.example/applications/" + aApplication + "/updates.json";
        }

        public event EventHandler<EventArgsUpdateAvailability> EventUpdateAvailabilityChanged;
        public event EventHandler EventUpdateProgress;
        public event EventHandler EventUpdateFailed;

        public uint UpdateProgress { get; private set; }

        public EReleaseQuality DesiredQuality
        {
            set
            {
                lock (iLock)
                {
                    iDesiredQuality = value;
                }
                Recheck();
            }
        }

        public void SetUri(string aUri)
        {
            lock (iLock)
            {
                iFeedUri = aUri;
            }
            Recheck();
        }

        public void Start()
        {
            lock (iLock)
            {
                iStarted = true;
            }
            Recheck();
        }

        private void Recheck()
        {
            lock (iLock)
            {
                if (iStarted && !iDisposed)
                {
                    iTimer.Change(TimeSpan.Zero, kCheckInterval);
                }
            }
        }

        private void CheckAndNotify()
        {
            AutoUpdateInfo info;
            try
            {
                info = CheckForUpdate();
            }
            catch (Exception e)
            {
                iLog.Write("AutoUpdate: feed check failed: " + e.Message);
                return;
            }
            lock (iLock)
            {
                if (iDisposed || info?.Version == iOffered?.Version)
                {
                    return;
                }
                iOffered = info;
            }
            EventUpdateAvailabilityChanged?.Invoke(this, new EventArgsUpdateAvailability(info));
        }

        /// <summary>
        /// Reads the feed (blocking) and gives the newest release above the running version whose
        /// quality is the desired one or better and that has a package for this platform (its
        /// address taken relative to the feed's), or null.
        /// </summary>
        public AutoUpdateInfo CheckForUpdate()
        {
            string feedUri;
            EReleaseQuality desired;
            lock (iLock)
            {
                feedUri = iFeedUri;
                desired = iDesiredQuality;
            }
            var feed = JObject.Parse(iHttpUtility.GetStringAsync(new Uri(feedUri)).GetAwaiter().GetResult());
            var platform = iSystemInfo.Platform.ToString();
            var best = feed["releases"]
                .Where(r => (string)r["packages"]?[platform] != null)
                .Select(r => new { Release = r, Version = Version.Parse((string)r["version"]), Quality = ParseQuality((string)r["quality"]) })
                .Where(r => r.Version > iCurrentVersion && r.Quality >= desired)
                .OrderByDescending(r => r.Version)
                .FirstOrDefault();
            if (best == null)
            {
                return null;
            }
            var release = best.Release;
            var history = (string)release["history"];
            return new AutoUpdateInfo((string)release["name"] ?? iProduct, (string)release["version"], new Uri(new Uri(feedUri), (string)release["packages"][platform]),
                history == null ? null : new Uri(new Uri(feedUri), history), best.Quality, (bool?)release["mandatory"] ?? false,
                release["notes"]?.Select(n => (string)n).ToArray() ?? new string[0]);
        }

        private static EReleaseQuality ParseQuality(string aQuality)
        {
            return (EReleaseQuality)Enum.Parse(typeof(EReleaseQuality), "e" + aQuality, true);
        }

        /// <summary>
        /// Downloads the release's package into Updates/ of local storage, raising EventUpdateProgress
        /// as it arrives (UpdateProgress in percent) or EventUpdateFailed if it cannot be had.
        /// </summary>
        public async Task DownloadUpdate(AutoUpdateInfo aInfo)
        {
            try
            {
                UpdateProgress = 0;
                var storage = await iFileSystem.CreateLocalApplicationStorage();
                var folder = await storage.CreateFolderAsync("Updates", EFileSystemCollisionOption.OpenIfExists);
                var file = await folder.CreateFileAsync(Path.GetFileName(aInfo.UriPackage.AbsolutePath), EFileSystemCollisionOption.ReplaceExisting);
                using (var response = await iClient.GetAsync(aInfo.UriPackage, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(file.Path))
                    {
                        var buffer = new byte[16384];
                        long total = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            total += read;
                            if (length > 0)
                            {
                                UpdateProgress = (uint)(total * 100 / length.Value);
                                EventUpdateProgress?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }
                }
                UpdateProgress = 100;
                EventUpdateProgress?.Invoke(this, EventArgs.Empty);
                lock (iLock)
                {
                    iDownloadedPath = file.Path;
                }
                iLog.Write("AutoUpdate: downloaded " + aInfo.Version + " to " + file.Path);
            }
            catch (Exception e)
            {
                iLog.Write("AutoUpdate: download of " + aInfo.Version + " failed: " + e.Message);
                EventUpdateFailed?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }

        /// <summary>
        /// True when this release's package has been downloaded and the apply was not cancelled; the
        /// package is then left for the platform's installer.
        /// </summary>
        public bool ApplyUpdate(AutoUpdateInfo aInfo, CancellationToken aCancellationToken)
        {
            string path;
            lock (iLock)
            {
                path = iDownloadedPath;
            }
            if (aCancellationToken.IsCancellationRequested || path == null || Path.GetFileName(path) != Path.GetFileName(aInfo.UriPackage.AbsolutePath) || !File.Exists(path))
            {
                return false;
            }
            iLog.Write("AutoUpdate: " + aInfo.Version + " ready to install from " + path);
            return true;
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iDisposed = true;
                iTimer.Dispose();
            }
        }
    }
}
