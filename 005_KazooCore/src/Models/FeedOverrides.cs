/*
 * Holds a set of service endpoints and options. The set starts from built-in defaults and can be
 * replaced by a JSON document downloaded from a URI taken from the app settings.
 * ModelFeedOverrides publishes the current set through a watchable on the watchable thread.
 * Setting changes signal a moderator that was built with Refresh as its action. Each Refresh
 * cancels the download before it, starts a new one, and schedules the result back onto the
 * watchable thread; on a failure or an empty setting it schedules the defaults instead.
 * Cancellation tokens and the disposed flag keep stale or late results from being published.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ohLog;
using CyreTro.Os.App;

namespace Kazoo.Core.Models
{
    /// <summary>
    /// Values used when no override is configured or a download fails. JsonConvert builds this type
    /// through this constructor, so any field missing from a downloaded document keeps its default
    /// here.
    /// </summary>
    public class FeedOverrides : IFeedOverrides
    {
        public FeedOverrides()
        {
            Version = 1; // Default one
            AutoUpdateEndpoint = "https://cloud.vendor.example/applications/kazoo/updates.json";
            TicketingEndpoint = "https://www.vendor.example/api/ticket-requests";
            NewsfeedEndpoint = "https://cloud.vendor.example/applications/kazoo/notifications/feed.json";
            DeviceSubmissionEndpoint = "https://www.vendor.example/api/device-logs";
            CloudAuthenticationEndpoint = "https://www.vendor.example/auth/connect/authorize";
            CloudAuthenticationRedirectUrl = "https://www.vendor.example/";
            CloudAssociationsEndpoint = "https://api.vendor.example/devices/";
            CloudApiEndpointBase = "https://api.vendor.example/";
            CloudUserInfoEndpoint = "https://www.vendor.example/auth/connect/userinfo";
            CloudClientId = "YOUR_CLIENT_ID";
            LinnLabsHomePage = "https://www.vendor.example/account";
            RegistrationServiceEndpoint = "https://www.vendor.example/api/product-registrations/";
            RegistrationServiceRegisterEndpoint = "https://www.vendor.example/api/product-registrations/register";
            TicketingAllowAnySubmissions = false;

        }
        public int Version { get; set; }
        public string AutoUpdateEndpoint { get; set; }
        public string TicketingEndpoint { get; set; }
        public bool TicketingAllowAnySubmissions { get; set; }
        public string NewsfeedEndpoint { get; set; }
        public string DeviceSubmissionEndpoint { get; set; }
        public string RegistrationServiceEndpoint { get; set; }
        public string RegistrationServiceRegisterEndpoint { get; set; }
        public string CloudAuthenticationEndpoint { get; set; }
        public string CloudAuthenticationRedirectUrl { get; set; }
        public string CloudAssociationsEndpoint { get; set; }
        public string CloudUserInfoEndpoint { get; set; }
        public string CloudApiEndpointBase { get; set; }
        public string CloudClientId { get; set; }
        public string LinnLabsHomePage { get; set; }
    }

    public class ModelFeedOverrides : IDisposable
    {
        private readonly IWatchableThread watchableThread;
        private readonly ILog log;
        private readonly Watchable<IFeedOverrides> feedOverrides;
        private CancellationTokenSource cancelTokenSource;
        private readonly ModeratorWaitUntilQuiet moderator;
        private string uriString;
        private bool disposed;
        private readonly IDisposable settingsSubscription;

        public ModelFeedOverrides(IWatchableThread watchableThread, ILog log, IAppSettings settings)
        {
            this.watchableThread = watchableThread;
            this.log = log;
            // Starts with the defaults, so subscribers see a value before any download finishes.
            this.feedOverrides = new Watchable<IFeedOverrides>(watchableThread, "FeedOverrides", new FeedOverrides());
            // The settings callback signals this moderator instead of calling Refresh directly.
            this.moderator = new ModeratorWaitUntilQuiet(1000u, new Action(Refresh));
            this.uriString = settings.FeedOverride;

            // With no override at startup, no Refresh runs and the defaults set above stay in
            // place.
            if (!string.IsNullOrEmpty(this.uriString))
            {
                Refresh();
            }

            //Always listen for changes
            this.settingsSubscription = settings.Subscribe(() => settings.FeedOverride, (uriString) =>
            {
                // A repeated notification with the same string is ignored, so only a real change
                // signals the moderator. The field is stored before signalling so that Refresh
                // reads the new value.
                if (uriString != this.uriString)
                {
                    this.uriString = uriString;
                    this.moderator.Signal();
                }
            });
        }

        private void Refresh()
        {
            // The earlier download is cancelled first so that its result cannot arrive later and
            // overwrite the result of this newer request.
            this.cancelTokenSource?.Cancel();
            this.cancelTokenSource?.Dispose();
            this.cancelTokenSource = null;
            if (!string.IsNullOrEmpty(this.uriString))
            {

                // Only absolute URIs are downloaded. A relative or malformed string is only
                // logged, and the published value stays as it was, because the previous download
                // has already been cancelled.
                if (Uri.TryCreate(this.uriString, UriKind.Absolute, out var uri))
                {
                    this.cancelTokenSource = new CancellationTokenSource();
                    var cancelToken = this.cancelTokenSource.Token;
                    // Passing cancelToken to ContinueWith means a cancel before the continuation
                    // starts skips it entirely. The IsCanceled check covers a download that itself
                    // ended by cancellation.
                    this.Download(uri, cancelToken).ContinueWith(t =>
                    {
                        if (t.IsCanceled)
                        {
                            return;
                        }

                        if (t.IsFaulted)
                        {
                            this.log.Write($@"{nameof(ModelFeedOverrides)}: Error downloading uri string: {this.uriString}, {t.Exception?.ToString()}");
                            // A failed download falls back to the defaults; it does not keep an
                            // earlier override.
                            this.watchableThread.Schedule(() =>
                            {
                                // Checked again on the watchable thread, because a newer Refresh
                                // or Dispose can run between scheduling and execution.
                                if (cancelToken.IsCancellationRequested || this.disposed)
                                {
                                    return;
                                }

                                // Use defaults
                                this.feedOverrides.Update(new FeedOverrides());
                            });
                            return;
                        }

                        this.watchableThread.Schedule(() =>
                        {
                            if (cancelToken.IsCancellationRequested || this.disposed)
                            {
                                return;
                            }

                            // t.Result is read only here, after the canceled and faulted cases
                            // have returned, so reading it does not throw.
                            this.feedOverrides.Update(t.Result);
                        });

                    }, cancelToken);
                }
                else
                {
                    this.log.Write($@"{nameof(ModelFeedOverrides)}: Error parsing uri string: {this.uriString}");
                }
            }
            else
            {
                // An emptied setting restores the defaults. Disposal is still checked, since this
                // runs later on the watchable thread.
                this.watchableThread.Schedule(() =>
                {
                    if (this.disposed)
                    {
                        return;
                    }

                    // Use defaults
                    this.feedOverrides.Update(new FeedOverrides());
                });
            }
        }

        /// <summary>
        /// Virtual, so a subclass can supply the document another way. Each call uses a new
        /// HttpClient. The token registration cancels the pending request, which ends the awaited
        /// GetStringAsync with a cancellation. The registration is disposed whether the download
        /// succeeds or throws.
        /// </summary>
        protected virtual async Task<IFeedOverrides> Download(Uri uri, CancellationToken cancelToken)
        {
            using (var client = new HttpClient())
            {
                var registration = cancelToken.Register(() => client.CancelPendingRequests());

                // Sends Cache-Control: no-cache so that caches revalidate and do not return a
                // stored copy of the override document.
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                try
                {
                    var jsonString = await client.GetStringAsync(uri);
                    return JsonConvert.DeserializeObject<FeedOverrides>(jsonString);
                }
                finally
                {
                    registration.Dispose();
                }
            }
        }

        public IWatchable<IFeedOverrides> FeedOverrides => this.feedOverrides;

        public void Dispose()
        {
            // Set first, so any callback already queued on the watchable thread returns without
            // updating the disposed watchable.
            this.disposed = true;
            this.settingsSubscription.Dispose();
            this.moderator.Dispose();
            this.cancelTokenSource?.Cancel();
            this.cancelTokenSource?.Dispose();
            this.feedOverrides.Dispose();
        }
    }
}
