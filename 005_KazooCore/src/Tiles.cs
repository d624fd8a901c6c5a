/*
 * Defines the tiles for pins, the streaming services, local playlists, radio, Spotify and external
 * inputs. Most tiles cache booleans from watchables. Each watcher callback recomputes an OR-ed set
 * of busy flags from all cached values, publishes it with SetBusyState and decides whether the
 * tile is enabled. The streaming-service tiles leave that work to StreamingServiceTile and only
 * supply a search profile through its UpdateSearchProfile hook; CalmRadio and TuneIn also add a
 * single-source flag. SpotifyTile has no busy state and instead plays a media preset.
 */
using System;

using CyreTro.Os.App;
using ohLog;
using StreamingService;
using telreRen;
using Kazoo.Core.Pins;
using CyreTro;

namespace Kazoo.Core
{
    /// <summary>
    /// Pins tile whose busy flags and enabled state come from separate inputs: the room watcher and
    /// the pins manager's state.
    /// </summary>
    public class PinsTile : BrowsableTile
    {
        public const string kSettingsId = "Pins";

        private readonly IDisposable hasRoomWatcher;
        private readonly IDisposable enabledWatcher;
        private bool disposed;
        private bool hasRoom;
        private bool pinsAvailable;
        private bool pinsSubscribing;

        public PinsTile(IWatchableThread thread, IWatchable<bool> watchableHasRoom, IPinsManager pinsManager, ILog log)
            : base(thread, "Pins", "Pins", "Pins", string.Empty, ETileType.EPins, log)
        {
            // Until their watchers report, no room is assumed and pins count as neither available
            // nor subscribing.
            this.hasRoom = false;
            this.pinsAvailable = false;
            this.pinsSubscribing = false;

            this.hasRoomWatcher = watchableHasRoom.CreateWatcher(hasRoom =>
            {
                this.hasRoom = hasRoom;

                UpdateBusyState();
            });

            this.enabledWatcher = pinsManager.State.CreateWatcher(pinsState =>
            {
                this.pinsAvailable = pinsState.Available;
                this.pinsSubscribing = pinsState.Subscribing;

                UpdateBusyState();
            });
        }

        /// <summary>
        /// At most one flag is set here. A missing room wins, and Loading appears only when a room
        /// exists and the pins manager is subscribing. Enabled follows pinsAvailable alone, so the
        /// tile can be enabled while showing SelectedRoomUnavailable, or disabled with no busy flag
        /// at all.
        /// </summary>
        private void UpdateBusyState()
        {
            EBusyState busyState = EBusyState.None;

            if (!this.hasRoom)
            {
                busyState |= EBusyState.SelectedRoomUnavailable;
            }
            else if (this.pinsSubscribing)
            {
                busyState |= EBusyState.Loading;
            }

            SetBusyState(busyState);

            SetEnabled(this.pinsAvailable);
        }

        #region Disposeable

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first on every call; the flag limits releasing the two watchers
            // to the first disposing call.
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                this.enabledWatcher.Dispose();
                this.hasRoomWatcher.Dispose();
            }
        }

        #endregion
    }

    /// <summary>
    /// Streaming tile that contributes only its search profile; the busy and enabled rules come
    /// from StreamingServiceTile.
    /// </summary>
    public class DeezerTile : StreamingServiceTile
    {
        public const string kSettingsId = "Deezer";

        private readonly ITagManager tagManager;

        public DeezerTile(IWatchableThread thread, string title, IStreamingService service, IWatchable<bool> watchableHasRoom, IWatchable<bool> watchablePlaylistEnabled, ITagManager tagManager, ILog log)
            : base(thread, "deezer.com", kSettingsId, title, service, watchableHasRoom, watchablePlaylistEnabled, Kazoo.Core.Models.MediaEndpointType.Deezer, log)
        {
            // The base UpdateBusyState returns early until its scheduled step sets iConstructed,
            // so no search profile is built before that step runs.
            this.tagManager = tagManager;
        }

        /// <summary>
        /// aAvailable is true only when the base busy state is None. The base calls this on its
        /// first real update and afterwards only when the busy state changes.
        /// </summary>
        protected override void UpdateSearchProfile(bool aAvailable)
        {
            SetProfile(new DeezerSearchProfile(iThread, tagManager, aAvailable));
        }
    }

    /// <summary>
    /// Streaming tile that builds a RalvivelRadioSearchProfile; everything else comes from
    /// StreamingServiceTile.
    /// </summary>
    public class RalvivelRadioTile : StreamingServiceTile
    {
        public const string kSettingsId = "ralvivel Radio";

        private readonly ITagManager tagManager;

        public RalvivelRadioTile(IWatchableThread thread, string title, IStreamingService service, IWatchable<bool> watchableHasRoom, IWatchable<bool> watchablePlaylistEnabled, ITagManager tagManager, ILog log)
            : base(thread, "ralvivel.radio", kSettingsId, title, service, watchableHasRoom, watchablePlaylistEnabled, Kazoo.Core.Models.MediaEndpointType.Deezer, log)
        {
            this.tagManager = tagManager;
        }

        protected override void UpdateSearchProfile(bool aAvailable)
        {
            SetProfile(new RalvivelRadioSearchProfile(iThread, tagManager, aAvailable));
        }
    }

    public class TidalTile : StreamingServiceTile
    {
        public const string kSettingsId = "TIDAL";

        private readonly ITagManager iTagManager;

        /// <summary>
        /// Passes "tidal" as the tile id and kSettingsId as the settings id to the base class.
        /// </summary>
        public TidalTile(
            IWatchableThread aThread,
            string aTitle,
            IStreamingService aStreamingService,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aWatchablePlaylistEnabled,
            ITagManager aTagManager,
            ILog aLog)
        : base(aThread, "tidal", kSettingsId, aTitle, aStreamingService, aWatchableHasRoom, aWatchablePlaylistEnabled, Models.MediaEndpointType.Tidal, aLog)
        {
            iTagManager = aTagManager;
        }

        /// <summary>
        /// aEnabled follows the base rule: true only when no busy flag is set.
        /// </summary>
        protected override void UpdateSearchProfile(bool aEnabled)
        {
            SetProfile(new TidalSearchProfile(iThread, iTagManager, aEnabled));
        }
    }

    public class QobuzTile : StreamingServiceTile
    {
        public const string kSettingsId = "Qobuz";

        private readonly ITagManager iTagManager;

        /// <summary>
        /// Passes "qobuz" as the tile id; busy, enabled and logout handling all come from
        /// StreamingServiceTile.
        /// </summary>
        public QobuzTile(
            IWatchableThread aThread,
            string aTitle,
            IStreamingService aStreamingService,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aWatchablePlaylistEnabled,
            ITagManager aTagManager,
            ILog aLog)
        : base(aThread, "qobuz", kSettingsId, aTitle, aStreamingService, aWatchableHasRoom, aWatchablePlaylistEnabled, Models.MediaEndpointType.Qobuz, aLog)
        {
            iTagManager = aTagManager;
        }

        protected override void UpdateSearchProfile(bool aEnabled)
        {
            SetProfile(new QobuzSearchProfile(iThread, iTagManager, aEnabled));
        }
    }

    /// <summary>
    /// Streaming tile that also watches whether the single source is enabled, and adds
    /// SingleSourceUnavailable to the base flags when it is not.
    /// </summary>
    public class CalmRadioTile : StreamingServiceTile
    {
        public const string kSettingsId = "CalmRadio";

        private readonly IDisposable iWatcherSingleEnabled;
        /// <summary>
        /// Starts false, so SingleSourceUnavailable stays in the busy state until the watcher
        /// reports true.
        /// </summary>
        private bool iSingleEnabled;
        private readonly ITagManager iTagManager;

        private bool disposed;

        public CalmRadioTile(
            IWatchableThread aThread,
            string aTitle,
            IStreamingService aStreamingService,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aWatchablePlaylistEnabled,
            IWatchable<bool> aWatchableSingleEnabled,
            ITagManager aTagManager,
            ILog aLog)
            : base(aThread, "calmradio", kSettingsId, aTitle, aStreamingService, aWatchableHasRoom, aWatchablePlaylistEnabled, Kazoo.Core.Models.MediaEndpointType.CalmRadio, aLog)
        {
            iTagManager = aTagManager;

            // This watcher is created after the base constructor, and its callback goes through
            // the base UpdateBusyState. That call does nothing until the base's scheduled step has
            // marked the tile constructed.
            iWatcherSingleEnabled = aWatchableSingleEnabled.CreateWatcher(enabled =>
            {
                iSingleEnabled = enabled;

                UpdateBusyState();
            });

        }

        /// <summary>
        /// aEnabled is ignored; the profile is always the unavailable one, whatever the busy state.
        /// </summary>
        protected override void UpdateSearchProfile(bool aEnabled)
        {
            SetProfile(new UnavailableSearchProfile(iThread));
        }

        /// <summary>
        /// The base enabled rule accepts only None, or exactly StreamingServiceUnavailable or
        /// Loading with a known service state. Any added SingleSourceUnavailable therefore disables
        /// the tile. For example, a busy service with the single source off gives Loading |
        /// SingleSourceUnavailable, which is disabled.
        /// </summary>
        protected override EBusyState GetBusyState()
        {
            EBusyState busyState = base.GetBusyState();

            if (!iSingleEnabled)
            {
                busyState |= EBusyState.SingleSourceUnavailable;
            }

            return busyState;
        }

        #region Disposable

        /// <summary>
        /// This flag is separate from the base class's disposed flag, so each level releases its
        /// own watchers once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherSingleEnabled.Dispose();
            }
        }

        #endregion Disposable
    }

    /// <summary>
    /// Like CalmRadioTile, it adds SingleSourceUnavailable when the single source is off, but it
    /// offers a real TuneIn search profile.
    /// </summary>
    public class TuneInTile : StreamingServiceTile
    {
        public const string kSettingsId = "TuneIn";

        private readonly IDisposable iWatcherSingleEnabled;
        private bool iSingleEnabled;
        private readonly ITagManager iTagManager;

        private bool disposed;

        public TuneInTile(
            IWatchableThread aThread,
            string aTitle,
            IStreamingService aStreamingService,
            IWatchable<bool> aWatchableHasRoom,
            IWatchable<bool> aWatchablePlaylistEnabled,
            IWatchable<bool> aWatchableSingleEnabled,
            ITagManager aTagManager,
            ILog aLog)
            : base(aThread, "tunein", kSettingsId, aTitle, aStreamingService, aWatchableHasRoom, aWatchablePlaylistEnabled, Kazoo.Core.Models.MediaEndpointType.TuneIn, aLog)
        {
            iTagManager = aTagManager;

            iWatcherSingleEnabled = aWatchableSingleEnabled.CreateWatcher(enabled =>
            {
                iSingleEnabled = enabled;

                UpdateBusyState();
            });

        }

        protected override void UpdateSearchProfile(bool aEnabled)
        {
            // Search is enabled only when the base passes true, meaning no flag is set, the
            // single-source flag included.
            SetProfile(new TuneInSearchProfile(iThread, iTagManager, aEnabled));
        }

        protected override EBusyState GetBusyState()
        {
            EBusyState busyState = base.GetBusyState();

            if (!iSingleEnabled)
            {
                busyState |= EBusyState.SingleSourceUnavailable;
            }

            return busyState;
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherSingleEnabled.Dispose();
            }
        }

        #endregion Disposable
    }

    /// <summary>
    /// Playlists tile that uses kSettingsId as both its tile id and its settings id.
    /// </summary>
    public class MyPlaylistsTile : MediaEndpointTile
    {
        public const string kSettingsId = "My Playlists";

        private readonly IDisposable iWatcherPlaylistManagerAvailable;
        /// <summary>
        /// Fed by the playlists-enabled watchable; when false it adds LocalPlaylistsUnavailable.
        /// </summary>
        private bool iPlaylistManagerAvailable;

        private readonly IDisposable iWatcherPlaylistSourceEnabled;
        private bool iPlaylistSourceEnabled;

        private readonly IDisposable iWatcherHasRoom;

        private readonly IPlaylistManager iPlaylistManager;
        private bool iHasRoom;

        private bool disposed;

        public MyPlaylistsTile(IWatchableThread aThread,
                               string aTitle,
                               IPlaylistManager aPlaylistManager,
                               IWatchable<bool> aWatchableHasRoom,
                               IWatchable<bool> aWatchablePlaylistsEnabled,
                               IWatchable<bool> aWatchablePlaylistSourceEnabled,
                               ILog aLog)
        : base(aThread, kSettingsId, kSettingsId, aTitle, string.Empty, Models.MediaEndpointType.Playlists, ETileType.EMyPlaylists, aLog)
        {
            iPlaylistManager = aPlaylistManager;

            iWatcherHasRoom = aWatchableHasRoom.CreateWatcher(hasRoom =>
            {
                iHasRoom = hasRoom;

                UpdateBusyState();
            });

            iWatcherPlaylistManagerAvailable = aWatchablePlaylistsEnabled.CreateWatcher(available =>
            {
                iPlaylistManagerAvailable = available;

                UpdateBusyState();
            });

            iWatcherPlaylistSourceEnabled = aWatchablePlaylistSourceEnabled.CreateWatcher(enabled =>
            {
                iPlaylistSourceEnabled = enabled;

                UpdateBusyState();
            });
        }

        public override IProxyMediaEndpoint Endpoint
        {
            get
            {
                // Read from the playlist manager on every access; the tile keeps no copy of its
                // own.
                return iPlaylistManager.MediaEndpoint;
            }
        }

        /// <summary>
        /// Three independent flags. With all three inputs false, the state is
        /// SelectedRoomUnavailable | PlaylistSourceUnavailable | LocalPlaylistsUnavailable.
        /// </summary>
        private EBusyState GetBusyState()
        {
            EBusyState busyState = EBusyState.None;

            if (!iHasRoom)
            {
                busyState |= EBusyState.SelectedRoomUnavailable;
            }

            if (!iPlaylistSourceEnabled)
            {
                busyState |= EBusyState.PlaylistSourceUnavailable;
            }

            if (!iPlaylistManagerAvailable)
            {
                busyState |= EBusyState.LocalPlaylistsUnavailable;
            }

            return busyState;
        }

        private void UpdateBusyState()
        {
            EBusyState busyState = GetBusyState();
            SetBusyState(busyState);

            // Enabled only when all three inputs are true.
            SetEnabled(busyState == EBusyState.None);
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherPlaylistManagerAvailable.Dispose();
                iWatcherPlaylistSourceEnabled.Dispose();
                iWatcherHasRoom.Dispose();
            }
        }

        #endregion Disposable
    }

    /// <summary>
    /// Radio tile whose busy state depends on the room and the radio source, and whose title
    /// follows a watched name.
    /// </summary>
    public class RadioTile : BrowsableTile
    {
        public const string kSettingsId = "Radio";

        private IDisposable iWatcherHasRadioSource;
        private IDisposable iWatcherHasRoom;
        private IDisposable iWatcherName;
        /// <summary>
        /// Both start false, so the tile is disabled until both watchers report true.
        /// </summary>
        private bool iHasRoom;
        private bool iHasRadioSource;

        private bool disposed;

        public RadioTile(IWatchableThread aThread,
                         string aTitle,
                         IWatchable<bool> aWatchableHasRoom,
                         IWatchable<bool> aWatchableRadioEnabled,
                         IWatchable<string> aWatchableRadioName,
                         ILog aLog)
        : base(aThread, kSettingsId, kSettingsId, aTitle, string.Empty, ETileType.ERadio, aLog)
        {
            iWatcherHasRoom = aWatchableHasRoom.CreateWatcher(hasRoom =>
            {
                iHasRoom = hasRoom;

                UpdateBusyState();
            });

            iWatcherHasRadioSource = aWatchableRadioEnabled.CreateWatcher(radioEnabled =>
             {
                 iHasRadioSource = radioEnabled;

                 UpdateBusyState();
             });

            // The name changes only the title, not the busy state. A null, empty or whitespace
            // name restores the title passed to the constructor, which the lambda captures.
            iWatcherName = aWatchableRadioName.CreateWatcher(name =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    iTitle.Update(aTitle);
                }
                else
                {
                    iTitle.Update(name);
                }
            });
        }

        /// <summary>
        /// With no room and no radio source, the result is SelectedRoomUnavailable |
        /// RadioSourceUnavailable.
        /// </summary>
        private EBusyState GetBusyState()
        {
            EBusyState busyState = EBusyState.None;

            if (!iHasRoom)
            {
                busyState |= EBusyState.SelectedRoomUnavailable;
            }

            if (!iHasRadioSource)
            {
                busyState |= EBusyState.RadioSourceUnavailable;
            }

            return busyState;
        }

        private void UpdateBusyState()
        {
            EBusyState busyState = GetBusyState();
            SetBusyState(busyState);

            SetEnabled(busyState == EBusyState.None);
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherHasRadioSource.Dispose();
                iWatcherHasRoom.Dispose();
                iWatcherName.Dispose();
            }
        }

        #endregion Disposable
    }

    /// <summary>
    /// Preset tile with no busy state. Playing state and playback are delegated to the media
    /// preset, and the title follows the watched name in the same way as RadioTile's.
    /// </summary>
    public class SpotifyTile : Tile, IPresetTile
    {
        public const string kSettingsId = "Spotify";

        private readonly IMediaPreset iMediaPreset;

        private readonly IDisposable iWatcherName;

        private bool disposed;

        public SpotifyTile(IWatchableThread aThread,
                           string aTitle,
                           IWatchable<string> aName,
                           IMediaPreset aMediaPreset,
                           ILog aLog)
        : base(aThread, kSettingsId, kSettingsId, aTitle, string.Empty, ETileType.ESpotify, aLog)
        {
            iMediaPreset = aMediaPreset;
            iWatcherName = aName.CreateWatcher(name =>
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    iTitle.Update(aTitle);
                }
                else
                {
                    iTitle.Update(name);
                }
            });
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherName.Dispose();
            }
        }

        #endregion Disposable

        #region Implementation of IPresetTile

        public bool Playing
        {
            get
            {
                return iMediaPreset.Playing;
            }
        }

        public bool ShowCommandPin
        {
            get
            {
                // Always false, which tells callers not to use CommandPin, whose getter throws
                // NotSupportedException.
                return false;
            }
        }

        public MvvmCross.Core.ViewModels.IMvxCommand CommandPin
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Publishes SpotifyTileSelectedMessage through the messenger resolved from MvvmCross at
        /// call time, then asks the preset to play. Subscribers therefore receive the message
        /// before playback is requested.
        /// </summary>
        public void Play()
        {
            MvvmCross.Platform.Mvx.Resolve<MvvmCross.Plugins.Messenger.IMvxMessenger>().Publish<Messages.SpotifyTileSelectedMessage>(new Messages.SpotifyTileSelectedMessage(this));
            iMediaPreset.Play();
        }

        #endregion Implementation of IPresetTile
    }

    /// <summary>
    /// Inputs tile, enabled only when a room is selected and the watched inputs flag is true.
    /// </summary>
    public class InputsTile : BrowsableTile
    {
        public const string kSettingsId = "Inputs";

        private readonly IDisposable iWatcherInputsEnabled;
        private readonly IDisposable iWatcherHasRoom;
        private bool iHasRoom;
        /// <summary>
        /// Fed by the inputs-enabled watchable; it starts false, as does iHasRoom.
        /// </summary>
        private bool iHasExternalInputs;

        private bool disposed;

        public InputsTile(IWatchableThread aThread,
                          string aTitle,
                          IWatchable<bool> aWatchableHasRoom,
                          IWatchable<bool> aWatchableInputsEnabled,
                          ILog aLog)
        : base(aThread, kSettingsId, kSettingsId, aTitle, string.Empty, ETileType.EInputs, aLog)
        {
            iWatcherHasRoom = aWatchableHasRoom.CreateWatcher(hasRoom =>
            {
                iHasRoom = hasRoom;

                UpdateBusyState();
            });

            iWatcherInputsEnabled = aWatchableInputsEnabled.CreateWatcher(enabled =>
            {
                iHasExternalInputs = enabled;

                UpdateBusyState();
            });

        }

        private EBusyState GetBusyState()
        {
            EBusyState busyState = EBusyState.None;

            if (!iHasRoom)
            {
                busyState |= EBusyState.SelectedRoomUnavailable;
            }

            // A false inputs flag adds NoExternalInputs; with no room as well, both flags are set.
            if (!iHasExternalInputs)
            {
                busyState |= EBusyState.NoExternalInputs;
            }

            return busyState;
        }

        private void UpdateBusyState()
        {
            EBusyState busyState = GetBusyState();
            SetBusyState(busyState);

            SetEnabled(busyState == EBusyState.None);
        }

        #region Disposable

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first; the two watchers are released only on the first disposing
            // call.
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                iWatcherInputsEnabled.Dispose();
                iWatcherHasRoom.Dispose();
            }
        }

        #endregion Disposable
    }
}
