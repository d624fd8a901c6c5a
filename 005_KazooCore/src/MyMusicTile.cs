/*
 * Keeps the My Music tile in step with four watched inputs: whether a room is selected, whether a
 * media server is present, whether the playlist source is enabled, and the current music endpoint.
 * Each watcher stores its value and calls UpdateBusyState. That method rebuilds the busy flags
 * from all stored values, publishes them, installs a search profile that suits the endpoint, and
 * enables the tile only when no flag is set. Because every update recomputes from the cached
 * fields, the order in which the watchers report does not matter.
 */
using System;

using CyreTro.Os;
using CyreTro.Os.App;
using ohLog;
using Kazoo.Core.Models;

namespace Kazoo.Core
{
    public class MyMusicTile : MediaEndpointTile, IMyMusicTile
    {
        public const string kSettingsId = "My Music";

        private readonly IDisposable iWatcherPlaylistEnabled;
        private readonly IDisposable iWatcherMediaServer;
        private readonly IDisposable iWatcherMusicEndpoint;
        private readonly IDisposable iWatcherHasRoom;
        /// <summary>
        /// These three flags start false, so each condition counts as unavailable until its watcher
        /// reports true.
        /// </summary>
        private bool iMediaServerPresent;
        private bool iPlaylistEnabled;
        private bool iHasRoom;

        /// <summary>
        /// Set from each value of the endpoint watchable and read by Endpoint and
        /// UpdateSearchProfile; it stays null until that watcher reports.
        /// </summary>
        protected IProxyMediaEndpoint iMediaEndpoint;
        protected readonly ITagManager iTagManager;

        private bool disposed;

        public MyMusicTile(
            IWatchableThread aThread,
            string aId,
            string aTitle,
            string aSubTitle,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aHasMediaEndpoint,
            IWatchable<bool> aWatchablePlaylistEnabled,
            IWatchable<IMusicEndpoint> aWatchableEndpoint,
            ITagManager aTagManager,
            MediaEndpointType aMediaEndpointType,
            ILog aLog)
        : base(aThread, aId, kSettingsId, aTitle, aSubTitle, aMediaEndpointType, ETileType.EMyMusic, aLog)
        {
            iTagManager = aTagManager;

            iWatcherHasRoom = aWatchableHasRoom.CreateWatcher(hasRoom =>
            {
                iHasRoom = hasRoom;

                UpdateBusyState();
            });

            iWatcherMediaServer = aHasMediaEndpoint.CreateWatcher(enabled =>
            {
                iMediaServerPresent = enabled;

                UpdateBusyState();
            });

            iWatcherPlaylistEnabled = aWatchablePlaylistEnabled.CreateWatcher(enabled =>
            {
                iPlaylistEnabled = enabled;

                UpdateBusyState();
            });

            iWatcherMusicEndpoint = aWatchableEndpoint.CreateWatcher(endpoint =>
            {
                iMediaEndpoint = endpoint.Endpoint;
                UpdateBusyState();
                });
        }

        public override IProxyMediaEndpoint Endpoint
        {
            get { return iMediaEndpoint; }
        }

        /// <summary>
        /// Several reasons can hold at once. For example, with no room and no media server the
        /// result is SelectedRoomUnavailable | MediaServerUnavailable.
        /// </summary>
        private EBusyState GetBusyState()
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

            if (!iMediaServerPresent)
            {
                busyState |= EBusyState.MediaServerUnavailable;
            }

            return busyState;
        }

        private void UpdateBusyState()
        {
            EBusyState busyState = GetBusyState();
            SetBusyState(busyState);

            // The profile is rebuilt on every call, even when the busy state is unchanged, so a
            // new endpoint's search and list support takes effect at once.
            UpdateSearchProfile(busyState);

            SetEnabled(busyState == EBusyState.None);
        }

        /// <summary>
        /// Uses the device profile when the endpoint lists a "Device" attribute, otherwise the My
        /// Music profile. Search is offered only when nothing blocks and the endpoint supports it.
        /// The second argument is true only for an endpoint that cannot list. With no endpoint,
        /// both arguments are false.
        /// </summary>
        protected virtual void UpdateSearchProfile(EBusyState aState)
        {
            if (iMediaEndpoint != null)
            {
                foreach (String attribute in iMediaEndpoint.Attributes)
                {
                    if (attribute == "Device")
                    {
                        SetProfile(new DeviceSearchProfile(iThread, iTagManager, aState == EBusyState.None && iMediaEndpoint != null && iMediaEndpoint.SupportsSearch(), iMediaEndpoint != null && !iMediaEndpoint.SupportsList()));
                        // Returning here stops after the first matching attribute and skips the
                        // fallback below.
                        return;
                    }
                }
            }

            SetProfile(new MyMusicSearchProfile(iThread, iTagManager, aState == EBusyState.None && iMediaEndpoint != null && iMediaEndpoint.SupportsSearch(), iMediaEndpoint != null && !iMediaEndpoint.SupportsList()));
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            // The disposed flag releases the watchers only once; base.Dispose still runs on every
            // call.
            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherHasRoom.Dispose();
                iWatcherPlaylistEnabled.Dispose();
                iWatcherMediaServer.Dispose();
                iWatcherMusicEndpoint.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion Disposable
    }
}
