using System;
using System.Net.Http.Headers;

using CyreTro.Os.App;
using CyreTro.Os.JalleNex.Authentication;

namespace CyreTro.Os.JalleNex.Socket
{
    /// <summary>
    /// Reports the bearer token only when it differs from the last status seen, so repeated
    /// statuses carrying the same token produce no callback.
    /// </summary>
    class BearerTokenWatcher : IDisposable
    { // Handles delivery of authentication statuses, firing the passed delegate if status changes.
        private readonly IDisposable iStatusWatcher = null;
        private IAuthenticationStatus iCurrentStatus = null;

        public BearerTokenWatcher(IJalleNexAuthentication aJalleNexAuthentication, Action<string> aTokenUpdated)
        { // Create and initialise watcher, calling token updated on first availability.
            iStatusWatcher = aJalleNexAuthentication.Status.CreateWatcher(status =>
            {
                // A null current status means this is the first delivery, which always fires the
                // callback, even when the token is null or empty.
                if (iCurrentStatus == null || iCurrentStatus.BearerToken != status.BearerToken)
                { // First observed token, or the token changed.
                    aTokenUpdated(status.BearerToken);
                }

                // The status is stored after the callback, so a callback that throws leaves the
                // old status in place and the same token will fire again next time.
                iCurrentStatus = status;    // Update status.
            });
        }

        protected virtual void Dispose(bool aDisposing)
        { // Watcher cleanup.
            if (aDisposing)
            {
                iStatusWatcher.Dispose();
            }
        }

        public void Dispose()
        { // Cleanup.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
