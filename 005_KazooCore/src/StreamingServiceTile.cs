using System;

using CyreTro.Os.App;
using ohLog;
using StreamingService;
using Kazoo.Core.Models;

namespace Kazoo.Core
{
    /// <summary>
    /// Base tile for online streaming services. It merges room, playlist source and service state
    /// into one busy state, and it publishes a search profile whenever that state changes.
    /// </summary>
    public abstract class StreamingServiceTile : MediaEndpointTile
    {
        private readonly IDisposable iWatcherStreamingServiceState;
        private readonly StreamingService.IStreamingService iStreamingService;
        private readonly IDisposable iWatcherHasRoom;
        private readonly IDisposable iWatcherPlaylistEnabled;
        private readonly IDisposable endpointWatcher;
        private bool iHasRoom;
        private bool iPlaylistEnabled;
        private EStreamingServiceState iServiceState;
        private bool iSetSearchProfile;
        private bool disposed;
        private bool iConstructed;
        private IProxyMediaEndpoint endpoint;

        /// <summary>
        /// Called with true only when the busy state is None. Each subclass picks the profile that
        /// matches its service.
        /// </summary>
        protected abstract void UpdateSearchProfile(bool aAvailable);

        public StreamingServiceTile(
            IWatchableThread aThread,
            string aId,
            string aSettingsId,
            string aTitle,
            IStreamingService aStreamingService,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aWatchablePlaylistEnabled,
            MediaEndpointType aMediaEndpointType,
            ILog aLog)
            : base(aThread, aId, aSettingsId, aTitle, string.Empty, aMediaEndpointType, ETileType.EStreamingService, aLog)
        {
            iStreamingService = aStreamingService;

            iWatcherHasRoom = aWatchableHasRoom.CreateWatcher(hasRoom =>
            {
                iHasRoom = hasRoom;

                UpdateBusyState();
            });

            // The service state can arrive on any thread, so it is marshalled onto the tile's
            // watchable thread. The disposed check drops updates that were queued before Dispose
            // ran.
            iWatcherStreamingServiceState = iStreamingService.CombinedState.Subscribe(combinedState =>
            {
                aThread.Schedule(() =>
                {
                    if (!disposed)
                    {
                        iServiceState = combinedState.State;
                        // Logout is offered in every state except Unknown, but it is only
                        // enabled in the settled states: available, waiting for a login, or
                        // logged in with an error.
                        SetHasLogout(iServiceState != EStreamingServiceState.Unknown);
                        SetLogoutEnabled(iServiceState == EStreamingServiceState.Available ||
                                         iServiceState == EStreamingServiceState.UPLogin ||
                                         iServiceState == EStreamingServiceState.OAuthLogin ||
                                         iServiceState == EStreamingServiceState.UPLoginError ||
                                         iServiceState == EStreamingServiceState.OAuthLoginError);
                        UpdateBusyState();
                    }
                });
            });

            iWatcherPlaylistEnabled = aWatchablePlaylistEnabled.CreateWatcher(enabled =>
             {
                 iPlaylistEnabled = enabled;

                 UpdateBusyState();
             });

            endpoint = null;

            // The endpoint is only stored, and no busy update is triggered. Endpoint stays null
            // until the service first publishes one.
            endpointWatcher = iStreamingService.Endpoint.Subscribe(ep =>
                {
                    endpoint = ep;
                });

            // The watchers above fire at once, before a subclass has set what its
            // UpdateSearchProfile reads, so the busy state is first worked out once the tile is
            // built.
            aThread.Schedule(() =>
            {
                if (!disposed)
                {
                    iConstructed = true;
                    UpdateBusyState();
                }
            });
        }

        public override IProxyMediaEndpoint Endpoint
        {
            get { return endpoint; }
        }

        /// <summary>
        /// Flags are OR-ed together, so several reasons can hold at once. Busy maps to Loading, and
        /// every other state that is not Available maps to StreamingServiceUnavailable.
        /// </summary>
        protected virtual EBusyState GetBusyState()
        {
            EBusyState busyState = EBusyState.None;

            if (!iHasRoom)
            {
                busyState |= EBusyState.SelectedRoomUnavailable;
            }

            if (!iPlaylistEnabled)
            {
                busyState |= EBusyState.PlaylistSourceUnavailable;
            }

            if (iServiceState != EStreamingServiceState.Available)
            {
                EBusyState state = (iServiceState == EStreamingServiceState.Busy) ? EBusyState.Loading : EBusyState.StreamingServiceUnavailable;
                busyState |= state;
            }

            return busyState;
        }

        protected void UpdateBusyState()
        {
            if (!iConstructed)
            {
                return;
            }

            // Read before SetBusyState so that the change can be detected.
            EBusyState oldState = iWatchableBusyState.Value;
            EBusyState busyState = GetBusyState();
            SetBusyState(busyState);

            // The profile is rebuilt only when the state changes. The flag forces one rebuild on
            // the first call even if the state stays None.
            if (busyState != oldState || !iSetSearchProfile)
            {
                UpdateSearchProfile(busyState == EBusyState.None);
                iSetSearchProfile = true;
            }

            UpdateEnabled(busyState);
        }

        /// <summary>
        /// The tile stays enabled when the service alone is the blocker and its state is known
        /// (logged in, not yet logged in, busy, disabled...), so tapping it can still reach the
        /// service. Any room or playlist
        /// flag combined with it gives a different value, so the tile is disabled.
        /// </summary>
        private void UpdateEnabled(EBusyState aState)
        {
            bool enabled = ((aState == EBusyState.StreamingServiceUnavailable || aState == EBusyState.Loading)
                            && iServiceState != EStreamingServiceState.Unknown);

            SetEnabled(aState == EBusyState.None || enabled);
        }

        public override void Logout()
        {
            iStreamingService.Logout();
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            // Base is disposed first. The disposed flag guards against a second Dispose and
            // against scheduled state callbacks.
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherStreamingServiceState.Dispose();
                iWatcherPlaylistEnabled.Dispose();
                iWatcherHasRoom.Dispose();
                endpointWatcher.Dispose();
            }
        }

        #endregion Disposable
    }
}
