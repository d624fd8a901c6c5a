/*
 * Keeps a watchable list of cloud-associated local devices and a watchable login status. It
 * rebuilds its whole authentication and polling chain when the feed overrides first arrive, and
 * again whenever any of the six compared cloud endpoint, client id or redirect values change. Each
 * rebuild disposes the previous watchers, collection, poller and authentication. It then wires a
 * new authentication object into a poller and an associated-devices watcher, whose outputs are
 * copied into the two long-lived public watchables. Until overrides arrive, Login returns false
 * and Logout and Refresh do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using ohLog;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.JalleNex.DeviceAssociation;

namespace Kazoo.Core.Models
{
    public class ModelJalleNex : IModelJalleNex
    {
        public ModelJalleNex(IWatchableThread thread,
                            IHttpClientFactory httpClientFactory,
                            IWatchableUnordered<IProxyProduct> products,
                            IWatchable<IFeedOverrides> feedOverridesWatchable,
                            ILog log)
        {
            // Generated once per instance as 32 hex digits without dashes. The same value goes
            // into every sign-in URL and every redirect parse, so a redirect is checked against
            // the token that was embedded.
            csrfToken = Guid.NewGuid().ToString("N");
            // Both watchables start with valid empty values so watchers have something before any
            // overrides arrive. They are updated, never replaced, across rebuilds, so outside
            // watchers stay attached.
            devices = new Watchable<IEnumerable<IAssociatedLocalDevice>>(thread,
                                                                          "devices",
                                                                          Enumerable.Empty<IAssociatedLocalDevice>());
            status = new Watchable<IModelAuthStatus>(thread,
                                                     "status",
                                                     new ModelAuthStatus { AuthStatus = new AuthenticationStatusEmpty(), Uri = string.Empty });
            // The same scope list feeds both the token validator and every sign-in URL built
            // below.
            var scopes = new[] { "association_management" };
         
            feedOverridesWatcher = feedOverridesWatchable.CreateWatcher(v =>
            {
                // The first callback always rebuilds. Later callbacks rebuild only if a compared
                // field differs. A change in any other override field is stored in feedOverrides
                // but keeps the current login and devices.
                var refreshTokens = feedOverrides == null;
                if (feedOverrides != null)
                {
                    refreshTokens = feedOverrides.CloudAuthenticationEndpoint != v.CloudAuthenticationEndpoint ||
                                    feedOverrides.CloudAssociationsEndpoint != v.CloudAssociationsEndpoint ||
                                    feedOverrides.CloudApiEndpointBase != v.CloudApiEndpointBase ||
                                    feedOverrides.CloudClientId != v.CloudClientId ||
                                    feedOverrides.CloudUserInfoEndpoint != v.CloudUserInfoEndpoint ||
                                    feedOverrides.CloudAuthenticationRedirectUrl != v.CloudAuthenticationRedirectUrl;
                }
                feedOverrides = v;
                if (refreshTokens)
                {
                    // Devices are cleared first so consumers stop seeing results from the old
                    // endpoints. Each watcher is disposed before the object it observes, and
                    // consumers before the objects they read from.
                    devices.Update(Enumerable.Empty<IAssociatedLocalDevice>());
                    deviceCollectionWatcher?.Dispose();
                    apiAuthWatcher?.Dispose();
                    deviceCollection?.Dispose();
                    devicePoller?.Dispose();
                    apiAuthentication?.Dispose();

                    var tokenEndpoint = new StubTokenEndpoint();
                    // The Uri constructor throws for a value that is not an absolute URI, which
                    // ends the rebuild at this point.
                    var userInfoEndpoint = new UserInfoEndpoint(new Uri(feedOverrides.CloudUserInfoEndpoint),
                                                                httpClientFactory,
                                                                log);
                    apiAuthentication = new JalleNexAuthentication(thread,
                                                                  tokenEndpoint,
                                                                  userInfoEndpoint,
                                                                  new BearerTokenValidator(scopes, log),
                                                                  log);
                    // The poller queries the API base using the new authentication. The collection
                    // watcher then combines the poller's devices with the product list and the
                    // authentication status.
                    devicePoller = new AssociatedDevicesPoller(thread,
                        httpClientFactory,
                        apiAuthentication,
                        feedOverrides.CloudApiEndpointBase,
                        log);
                    deviceCollection = new AssociatedDevicesWatcher(thread,
                                                                    products,
                                                                    devicePoller.Devices,
                                                                    apiAuthentication.Status,
                                                                    log);

                    // Each authentication status change replaces the public status. While logged
                    // out it builds a fresh sign-in URL with a new random GUID each time; when
                    // logged in the URI is empty.
                    apiAuthWatcher = apiAuthentication.Status.CreateWatcher(status =>
                    {
                        var uri = status.IsLoggedIn
                            ? string.Empty
                            : AuthenticationEndpointHelper.CreateAuthEndpointUrl(feedOverrides.CloudAuthenticationEndpoint,
                                                                                 csrfToken,
                                                                                 feedOverrides.CloudClientId,
                                                                                 feedOverrides.CloudAuthenticationRedirectUrl,
                                                                                 false,
                                                                                 Guid.NewGuid(),
                                                                                 scopes);
                        this.status.Update(new ModelAuthStatus
                        {
                            AuthStatus = status,
                            Uri = uri
                        });
                    });

                    deviceCollectionWatcher = deviceCollection.Devices.CreateWatcher(d =>
                    {
                        // Copied into a new list, so consumers hold a snapshot rather than the
                        // enumerable passed in.
                        devices.Update(new List<IAssociatedLocalDevice>(d));
                    });
                }
            });
        }

        public IWatchable<IEnumerable<IAssociatedLocalDevice>> Devices => devices;

        public IWatchable<IModelAuthStatus> Status => status;

        /// <summary>
        /// Built on each read. The last two entries are null until the first overrides arrive.
        /// </summary>
        public string[] CookieDomains => new[]
                                         {
                                             "https://www.vendor.example",
                                             feedOverrides?.CloudAuthenticationRedirectUrl,
                                             feedOverrides?.CloudAuthenticationEndpoint
                                         };


        public void Logout()
        {
            apiAuthentication?.Logout();
        }

        /// <summary>
        /// Returns true only when overrides exist and the redirect parses to a non-null code, using
        /// the instance token and the current redirect URL; otherwise it returns false.
        /// </summary>
        public bool Login(Uri uri)
        {
            if (feedOverrides != null)
            {
                var code = AuthenticationEndpointHelper.ParseAuthRedirectForAccessCode(uri,
                                                                                       csrfToken,
                                                                                       feedOverrides.CloudAuthenticationRedirectUrl,
                                                                                       false);
                if (code != null)
                {
                    apiAuthentication?.Login(code);
                    return true;
                }
            }

            return false;
        }

        public void Refresh()
        {
            // Asks the current poller for an immediate check; this is a no-op before the first
            // rebuild.
            devicePoller?.CheckNow();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// All work happens only on the managed path, and the disposed flag makes repeat calls
        /// no-ops. The overrides watcher is stopped before the chain is torn down, so no rebuild
        /// can start afterwards. The public watchables are disposed last, after their final empty
        /// update.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!disposed)
                {
                    disposed = true;
                    devices.Update(Enumerable.Empty<IAssociatedLocalDevice>());

                    feedOverridesWatcher.Dispose();
                    deviceCollectionWatcher?.Dispose();
                    deviceCollectionWatcher = null;
                    apiAuthWatcher?.Dispose();
                    apiAuthWatcher = null;
                    deviceCollection?.Dispose();
                    deviceCollection = null;
                    devicePoller?.Dispose();
                    devicePoller = null;
                    apiAuthentication?.Dispose();
                    apiAuthentication = null;

                    devices.Dispose();
                    status.Dispose();
                }
            }
        }

        private readonly IDisposable feedOverridesWatcher;

        private readonly Watchable<IEnumerable<IAssociatedLocalDevice>> devices;
        private readonly Watchable<IModelAuthStatus> status;

        /// <summary>
        /// These five fields are replaced together on each rebuild and nulled on dispose.
        /// </summary>
        private JalleNexAuthentication apiAuthentication;
        private AssociatedDevicesWatcher deviceCollection;
        private IDisposable apiAuthWatcher;
        private IDisposable deviceCollectionWatcher;

        /// <summary>
        /// The last overrides received. It is null until the first callback and serves as the
        /// previous value in the change comparison.
        /// </summary>
        private IFeedOverrides feedOverrides;
        private AssociatedDevicesPoller devicePoller;
        private bool disposed;
        private string csrfToken;
    }
}
