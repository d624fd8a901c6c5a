/*
 * Backs a browse screen for one media endpoint: it builds a snapshot reader and session controller
 * for the datum named in its navigation parameters, tracks the selected item and its index in that
 * snapshot, and turns user actions on datums into navigation, playback or favourite changes.
 * Control enters through OnInitialised, which watches the endpoint and rebuilds the reader each
 * time it reports, and through the room watcher, which supplies the playlist writer and the insert
 * flag that gate the play actions. Taps go through CommandSet to HandleMediaDatum, which opens a
 * child view model chosen by the datum's tags or plays it, while play commands collect tracks and
 * hand them to the writer. The selection and its index are written back into Parameters so a
 * re-initialised instance restores them, and Dispose tears down the watchers, reader and session
 * once.
 */
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Controllers;
using Kazoo.Core.Models;
using Kazoo.Core.Pins;
using Kazoo.Core.SnapshotHelpers;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;
using MvvmCross.Plugins.Messenger;
using MvvmCross.Platform;
using CyreTro.Os;
using CyreTro.Os.App;
using CyreTro.TuneIn.MediaEndpoint;
using ohLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;


namespace Kazoo.Core
{
    /// <summary>
    /// Derived view models supply the session controller through CreateSessionController; this base
    /// owns the endpoint, room and pins plumbing and the action handling shared by every browse
    /// screen built on it.
    /// </summary>
    public abstract class MediaEndpointViewModel<TNavigationParameters> 
        : SnapshotViewModel<IMediaDatum, TNavigationParameters>, IMediaEndpointViewModel
        where TNavigationParameters : MediaEndpointNavigationParameters
    {
        // MediaDatum to show on UI (EG Album, playlist, track)
        protected IMediaDatum iDatum;

        // Id of the containing MediaEndpoint
        protected string iMediaEndpointId;

        /// <summary>
        /// Resolved from the container in the constructor rather than taken from the model.
        /// </summary>
        private readonly ILocalisedTextProvider iLocalisationTextProvider;

        /// <summary>
        /// Created in the constructor and released only in Dispose, so UpdateRoom can run for the
        /// whole lifetime of the instance.
        /// </summary>
        private readonly IDisposable iRoomWatcher;
        private IStandardRoom iRoom;
        /// <summary>
        /// Replaced on each OnInitialised; it drives UpdateMediaEndpoint, which rebuilds
        /// iSnapshotReader and iSessionController.
        /// </summary>
        private IDisposable iEndpointWatcher;
        private IProxyMediaEndpoint iMediaEndpoint;
        /// <summary>
        /// Set by UpdateRoom and cleared by DisposeRoomStateWatchers; while it is null, PlayNow for
        /// lists, PlayNext and PlayLater do nothing.
        /// </summary>
        private IKazooPlaylistWriter iPlaylistWriter;
        private IDisposable iWatcherInsertAvailable;
        /// <summary>
        /// Mirrors the writer's InsertAvailable watchable; InsertAllowed reads it, so it decides
        /// whether the play and AddTo actions are offered.
        /// </summary>
        private Boolean iInsertAvailable;

        protected ISnapshotReader<IMediaDatum> iSnapshotReader;
        private SessionController iSessionController;

        private IMediaDatum iSelected;
        /// <summary>
        /// A value of -1 means no selection; UpdateSelectedIndex sets it when the selected datum is
        /// null.
        /// </summary>
        private int iSelectedIndex;

        /// <summary>
        /// Random per instance, used only to pair the +, ~ and - log lines written by the
        /// constructor, OnInitialised, UpdateMediaEndpoint and Dispose.
        /// </summary>
        protected readonly string iId;

        /// <summary>
        /// Reports where the selected datum sits in the current snapshot; it is rebuilt on every
        /// selection change.
        /// </summary>
        private SnapshotItemIndexTracker iSnapshotIndexTracker;
        private IDisposable iFirstItemWatcher;
        /// <summary>
        /// Set after the first callback of the first-item watcher; from then on, only non-initial
        /// changes can auto-select again.
        /// </summary>
        private bool iFirstItemCalledBack;

        /// <summary>
        /// Belongs to the latest artwork sample; HasArtwork cancels it before starting another
        /// sample, and Dispose cancels it as well.
        /// </summary>
        private CancellationTokenSource iHasArtworkCancellationToken;

        protected readonly ITagManager iTagManager;
        /// <summary>
        /// Guards Dispose against running twice and stops the async callbacks in HasArtwork,
        /// NavigateDownOnFirstItem and UpdateRoom from doing work after teardown.
        /// </summary>
        private Boolean disposed;

        /// <summary>
        /// Holds an auto-select that arrived while suspended; OnResume runs it once and clears it,
        /// and a later arrival replaces an earlier one.
        /// </summary>
        private Action iAutoSetOnResume;

        private readonly IDisposable iSubscriptionToNavigation;
        /// <summary>
        /// Kept current by the navigation controller subscription; HandleMediaDatum ignores taps
        /// while it is true.
        /// </summary>
        private Boolean iNavigating;

        /// <summary>
        /// Page size returned by SnapshotPageSize for one endpoint type in place of the base size.
        /// </summary>
        private const uint kTidalSnapshotPageSize = 50;

        private Boolean hasError;
        private readonly ICommand commandRetry;

        /// <summary>
        /// Cap passed to the track collector policy when tracks are gathered for playback.
        /// </summary>
        private const int kTrackCollectorMax = 1000;
        /// <summary>
        /// Shared by every CollectAndPlay call for the lifetime of the view model.
        /// </summary>
        private readonly CancellationTokenSource trackCollectionCancellationToken;

        private IDisposable pinsWatcher;
        private bool pinsAvailable;
        private IPinsController pinsController;

        /// <summary>
        /// Follows the pins manager's Available state through pinsWatcher; SetProperty raises
        /// change notification.
        /// </summary>
        public bool PinsAvailable
        {
            get { return pinsAvailable; }
            private set { SetProperty(ref pinsAvailable, value); }
        }


        /// <summary>
        /// Maps an action chosen from AvailableActions to the matching command; the multi-datum
        /// commands get the whole sequence, while pin and the information actions act on one datum.
        /// </summary>
        public void ExecuteCommand(EActions action, IEnumerable<IMediaDatum> datums)
        {
            switch (action)
            {
                case EActions.EA_PlayNow:
                    CommandPlayNow.Execute(datums);
                    break;
                case EActions.EA_PlayNext:
                    CommandPlayNext.Execute(datums);
                    break;
                case EActions.EA_PlayLater:
                    CommandPlayLater.Execute(datums);
                    break;

                case EActions.EA_AddTo:
                    CommandAddto.Execute(datums);
                    break;

                case EActions.EA_Favourite:
                    CommandFavourite.Execute(datums);
                    break;
                case EActions.EA_UnFavourite:
                    CommandUnFavourite.Execute(datums);
                    break;

                case EActions.EA_PinItem:
                    // Pinning is only offered for a single selection, because AvailableActions
                    // drops EA_PinItem once a second datum is seen.
                    Do.Assert(datums.Count() == 1);
                    // Single throws unless the sequence holds exactly one datum.
                    CommandPin.Execute(datums.Single());

                    break;

                // All six information actions share one command, which picks the container or
                // track screen from the datum's Type.
                case EActions.EA_ContainerInformation:
                case EActions.EA_AlbumInformation:
                case EActions.EA_PlaylistInformation:
                case EActions.EA_ShowInformation:
                case EActions.EA_TrackInformation:
                case EActions.EA_RadioInformation:
                    // The information actions are removed for multi-selection, so First is the
                    // only datum.
                    CommandInformation.Execute(datums.First());
                    break;

                default:
                    Do.Assert(false);
                    break;
            }
        }

        /// <summary>
        /// Set by SessionError when the snapshot fails to load or read, and cleared by the retry
        /// command.
        /// </summary>
        public bool HasError
        {
            get { return hasError; }
            set { SetProperty(ref hasError, value); }
        }

        public ICommand CommandRetry
        {
            get { return commandRetry; }
        }

        /// <summary>
        /// Wires the long-lived watchers (room, navigation, pins) here; the endpoint watcher and
        /// snapshot are only set up in OnInitialised, once Parameters are available.
        /// </summary>
        protected MediaEndpointViewModel(IModel aModel)
            : base(aModel)
        {
            trackCollectionCancellationToken = new CancellationTokenSource();

            // UpdateRoom then supplies iRoom, the playlist writer and the insert flag each time
            // the room watcher reports.
            iRoomWatcher = aModel.Room.CreateWatcher(UpdateRoom);

            iId = Guid.NewGuid().ToString();
            iModel.Log.Write(String.Format("+MediaEndpointViewModel ({0}) - {1}", iId, this.GetType()));

            iTagManager = aModel.TagManager;

            iSubscriptionToNavigation = iModel.NavigationController.Navigating.Subscribe(navigating =>
            {
                iNavigating = navigating;
            });

            iLocalisationTextProvider = Mvx.Resolve<ILocalisedTextProvider>();

            // Retry clears the error and rebuilds the reader and session for the endpoint last
            // seen; if that endpoint is null, UpdateMediaEndpoint only disposes the old reader.
            commandRetry = new MvxCommand(() =>
            {
                HasError = false;
                UpdateMediaEndpoint(new NeverNull<IProxyMediaEndpoint>(iMediaEndpoint));
            });

            pinsWatcher = aModel.PinsManager.State.CreateWatcher(state => PinsAvailable = state.Available);
            pinsController = new PinsController(aModel.PinsManager);

            // Routes failures reported through the snapshot base class to SessionError, which logs
            // them and raises HasError.
            ErrorCallback = SessionError;
        }


        /// <summary>
        /// Called from UpdateMediaEndpoint with the freshly created reader; the returned controller
        /// is told to generate a snapshot at once and is disposed along with the reader.
        /// </summary>
        protected abstract SessionController CreateSessionController(IUpdateableSessionModel<IMediaDatum> aUpdatableSessionModel, IProxyMediaEndpoint aMediaEndpoint);

        #region Overrides of MvxViewModel
        /// <summary>
        /// Completes an auto-select that NavigateDownOnFirstItem deferred because the view was
        /// suspended.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (iAutoSetOnResume != null)
            {
                iAutoSetOnResume();
                // Cleared after running so a later resume does not repeat the navigation.
                iAutoSetOnResume = null;
            }
        }
        #endregion


        /// <summary>
        /// Placeholder item for the snapshot; HandleMediaDatum and CollectAndPlay both treat this
        /// datum as "nothing to act on".
        /// </summary>
        protected override IMediaDatum CreateDefaultItem()
        {
            return UnavailableMediaDatum.Instance;
        }

        /// <summary>
        /// The disposed flag makes this a one-time teardown even if Dispose is called again; base
        /// disposal runs first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;

                pinsController.Dispose();
                pinsWatcher.Dispose();

                trackCollectionCancellationToken.Dispose();

                iSubscriptionToNavigation.Dispose();

                iModel.Log.Write(String.Format("-MediaEndpointViewModel ({0}) - {1}", iId, this.GetType()));

                DisposeSnapshotIndexTracker();

                if (iEndpointWatcher != null)
                {
                    iEndpointWatcher.Dispose();
                    iEndpointWatcher = null;
                }
                // The endpoint reference is dropped after its watcher, so no late
                // UpdateMediaEndpoint can repopulate it.
                iMediaEndpoint = null;

                // DisposeExistingReader asserts the watchable thread, so Dispose must run on that
                // thread.
                DisposeExistingReader();
                // Also releases the playlist writer and resets InsertAvailable to false before the
                // room watcher itself is disposed.
                DisposeRoomStateWatchers();
                iRoomWatcher.Dispose();

                if (iFirstItemWatcher != null)
                {
                    iFirstItemWatcher.Dispose();
                    iFirstItemWatcher = null;
                }

                if (iHasArtworkCancellationToken != null)
                {
                    iHasArtworkCancellationToken.Cancel();
                    iHasArtworkCancellationToken = null;
                }
            }
        }

        /// <summary>
        /// A null datum means no datum was given in the parameters, so this screen shows the
        /// endpoint's top level.
        /// </summary>
        public override bool IsRoot
        {
            get { return iDatum == null; }
        }

        public virtual bool HideHeader
        {
            get { return IsRoot; }
        }

        public virtual IMediaDatum Metadata
        {
            get { return iDatum; }
        }

        /// <summary>
        /// Writing the selection also serialises it into Parameters.SelectedDatumJson, which
        /// OnInitialised reads back to restore the selection.
        /// </summary>
        public IMediaDatum Selected
        {
            get { return iSelected; }

            private set
            {
                iSelected = value;
                Parameters.SelectedDatumJson = iTagManager.SerializeDatum(value);
                RaisePropertyChanged(() => Selected);
            }
        }

        public bool InsertAvailable
        {
            get { return iInsertAvailable; }
        }

        /// <summary>
        /// Parameters must name an endpoint. If this runs again, the earlier endpoint watcher is
        /// disposed before a new one is created.
        /// </summary>
        protected override void OnInitialised()
        {
            base.OnInitialised();

            Do.Assert(Parameters.MediaEndpointId != null);
            iMediaEndpointId = Parameters.MediaEndpointId;

            iModel.Log.Write(String.Format("~MediaEndpointViewModel Init ({0}) - {1}", iId, iMediaEndpointId));

            if (iEndpointWatcher != null)
            {
                iEndpointWatcher.Dispose();
            }

            // The datum is read first: the watcher below builds the session for it at once.
            iDatum = iTagManager.DeserializeDatum(Parameters.DatumJson);
            // Raised before the watcher is created so bindings see the datum before any snapshot
            // for it arrives.
            RaisePropertyChanged(() => Metadata);

            iEndpointWatcher = iModel.MediaEndpointManager.MediaEndpoint(iMediaEndpointId).CreateWatcher(UpdateMediaEndpoint);

            // The fields are written directly here rather than through the setters, because the
            // values came from Parameters and need not be written back.
            iSelected = iTagManager.DeserializeDatum(Parameters.SelectedDatumJson);
            RaisePropertyChanged(() => Selected);

            iSelectedIndex = Parameters.SelectedIndex;
            RaisePropertyChanged(() => SelectedIndex);

            // The restored index is shown first, then replaced by whatever the tracker finds for
            // the restored datum; a null datum sets it to -1.
            UpdateSelectedIndex(iSelected);
        }

        protected virtual void SetMetadata(IMediaDatum aMediaDatum)
        {
            this.iDatum = aMediaDatum;
        }

        /// <summary>
        /// Virtual so subclasses can react differently; the default logs and flips HasError, which
        /// exposes CommandRetry to the UI.
        /// </summary>
        protected virtual void SessionError(Exception exception)
        {
            iModel?.Log?.With("MediaEndpointViewModel", "SessionError").Write("Failed to load or readfrom the Snapshot", exception);
            HasError = true;
        }
        
        /// <summary>
        /// Must run on the watchable thread; disposes the reader before the session controller
        /// built on it, and leaves both null so a second call is harmless.
        /// </summary>
        protected void DisposeExistingReader()
        {
            iModel.WatchableThread.Assert();
            if (iSnapshotReader != null)
            {
                iSnapshotReader.Dispose();
                iSnapshotReader = null;
            }

            if (iSessionController != null)
            {
                iSessionController.Dispose();
                iSessionController = null;
            }

        }

        /// <summary>
        /// Written back into Parameters.SelectedIndex so a re-initialised instance can show it
        /// before the tracker reports.
        /// </summary>
        public int SelectedIndex
        {
            get { return iSelectedIndex; }

            private set
            {
                iSelectedIndex = value;
                Parameters.SelectedIndex = value;
                RaisePropertyChanged(() => SelectedIndex);
            }
        }


        /// <summary>
        /// Each get builds a new command; executing it opens the pin selection screen for the datum
        /// and records a tracking event.
        /// </summary>
        public virtual ICommand CommandPin
        {
            get
            {
                return new MvxCommand<IMediaDatum>((datum) =>
                {
                    ShowViewModel<PinsSelectionViewModel, PinsSelectionViewModelParams>(
                        new PinsSelectionViewModelParams(datum));
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "Pin" } });
                });
            }
        }

        /// <summary>
        /// The play commands call the protected helpers, which do nothing without a playlist writer
        /// (except the single station or mix case of PlayNow), and then record a tracking event.
        /// </summary>
        public virtual ICommand CommandPlayNow
        {
            get
            {
                return new MvxCommand<IList<IMediaDatum>>(datums =>
                {
                    PlayNow(datums);
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "PlayNow" } });
                });
            }
        }
        public virtual ICommand CommandPlayNext
        {
            get
            {
                return new MvxCommand<IList<IMediaDatum>>(datums =>
                {
                    PlayNext(datums);
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "PlayNext" } });
                });
            }
        }

        public virtual ICommand CommandPlayLater
        {
            get
            {
                return new MvxCommand<IList<IMediaDatum>>(datums =>
                {
                    PlayLater(datums);
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "PlayLater" } });
                });
            }
        }

        /// <summary>
        /// Hands the datums to the add-to screen as JSON along with this endpoint's id, so that
        /// screen can rebuild them without sharing object references.
        /// </summary>
        public virtual ICommand CommandAddto
        {
            get
            {
                return new MvxCommand<IList<IMediaDatum>>(datums =>
                {
                    ShowViewModel<AddToViewModel>(
                        new
                        {
                            aDatumsJson = iTagManager.SerializeDatums(datums),
                            aMediaEndpointId = this.iMediaEndpointId
                        });
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "AddTo" } });
                });
            }
        }

        public virtual ICommand CommandFavourite
        {
            get
            {
                return new MvxCommand<IList<IMediaDatum>>(datums =>
                {
                    Favourite(datums, true);
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "Favourite" } });
                });
            }
        }
        public virtual ICommand CommandUnFavourite
        {
            get
            {
                return new MvxCommand<IList<IMediaDatum>>(datums =>
                {
                    Favourite(datums, false);
                    iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "Unfavourite" } });
                });
            }
        }


        /// <summary>
        /// A datum with any Type entries is treated as a container and opens the container
        /// information screen; one with none opens the track screen.
        /// </summary>
        public virtual ICommand CommandInformation
        {
            get
            {
                return new MvxCommand<IMediaDatum>(d =>
                {
                    if (d.Type.Count() > 0)
                    {
                        ShowViewModel<ContainerInformationViewModel, MediaEndpointNavigationParameters>(
                            CreateChildNavigationParameters(d));
                        iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "ContainerInformation" } });
                        
                    }
                    else
                    {
                        ShowViewModel<TrackInformationViewModel, MediaEndpointNavigationParameters>(
                            CreateChildNavigationParameters(d));
                        iModel.Track("TrackAction", new Dictionary<string, string>() { { "Action", "TrackInformation" } });
                    }
                });
            }
        }

        /// <summary>
        /// Entry point for a tap on an item; the endpoint's SupportsList answer tells
        /// HandleMediaDatum whether the list views can be chosen without sampling artwork.
        /// </summary>
        public virtual ICommand CommandSet
        {
            get
            {
                return new MvxCommand<IMediaDatum>(d =>
                {
                    if (iMediaEndpoint != null)
                    {
                        HandleMediaDatum(d, iMediaEndpoint.SupportsList());
                    }
                    else
                    {
                        // With no endpoint yet, the tap is only logged and otherwise ignored.
                        iModel.Log.Write(@"Bug https://www.pivotaltracker.com/story/show/134159761");
                    }
                });
            }
        }
        

        /// <summary>
        /// Records the selection, then either opens a child screen for containers or plays a
        /// playable item. Child screens share this screen's endpoint type and id via
        /// CreateChildNavigationParameters.
        /// </summary>
        internal void HandleMediaDatum(IMediaDatum aMediaDatum, Boolean aSupportsList)
        {
            // If suspended or navigating, don't take focus or show children
            if (iNavigating || iIsSuspended)
            {
                return;
            }

            // The selection is recorded even for null or the placeholder item; for null the index
            // becomes -1 and nothing further happens.
            Selected = aMediaDatum;

            UpdateSelectedIndex(aMediaDatum);


            if (aMediaDatum != null && aMediaDatum != UnavailableMediaDatum.Instance)
            {
                // Episodes, stations and mixes carry container tags but are played rather than
                // browsed, so they fall through to the play branch.
                if (iModel.TagManager.IsContainer(aMediaDatum)
                    && !iModel.TagManager.IsEpisode(aMediaDatum)
                    && !iModel.TagManager.IsStation(aMediaDatum)
                    && !iModel.TagManager.IsMix(aMediaDatum))
                {
                    // A playlist opens the editor only on the playlists endpoint; on other
                    // endpoints it falls through to the album-style view below.
                    if (iModel.TagManager.IsPlaylist(aMediaDatum)
                        && Parameters.MediaEndpointType == MediaEndpointType.Playlists)
                    {
                        ShowViewModel<
                            Playlists.EditPlaylistViewModel,
                            MediaEndpointNavigationParameters>(
                            CreateChildNavigationParameters(aMediaDatum));
                    }
                    else if (iModel.TagManager.IsPlaylistFolderContainer(aMediaDatum)
                        && Parameters.MediaEndpointType.IsMyMusicEndpoint())
                    {
                        ShowViewModel<SimpleHeaderWithActionsTrackViewModel, MediaEndpointNavigationParameters>(
                            CreateChildNavigationParameters(aMediaDatum));
                    }
                    else
                    {
                        if (iModel.TagManager.IsAlbum(aMediaDatum)
                            || iModel.TagManager.IsPlaylist(aMediaDatum)
                            || iModel.TagManager.IsShow(aMediaDatum))
                        {
                            ShowViewModel<MyMusicAlbumViewModel, MediaEndpointNavigationParameters>(
                                CreateChildNavigationParameters(aMediaDatum));
                        }
                        else if (iModel.TagManager.IsArtist(aMediaDatum))
                        {
                            if (aSupportsList)
                            {
                                ShowViewModel<MyMusicArtistGridViewModel, MediaEndpointNavigationParameters>(
                                    CreateChildNavigationParameters(aMediaDatum));
                            }
                            else
                            {
                                // Without list support, the artist grid or list view is chosen by
                                // sampling artwork, or by the user's browse view setting; the
                                // navigation happens in the callback.
                                HasArtwork(aMediaDatum, (bool result) =>
                                {
                                    if (result)
                                    {
                                        ShowViewModel<MyMusicArtistGridViewModel, MediaEndpointNavigationParameters>(
                                            CreateChildNavigationParameters(aMediaDatum));
                                    }
                                    else
                                    {
                                        ShowViewModel<MyMusicArtistListViewModel, MediaEndpointNavigationParameters>(
                                            CreateChildNavigationParameters(aMediaDatum));
                                    }
                                });
                            }
                        }
                        else if (iModel.TagManager.IsComposer(aMediaDatum))
                        {
                            ShowViewModel<MyMusicComposerViewModel, MediaEndpointNavigationParameters>(
                                CreateChildNavigationParameters(aMediaDatum));
                        }
                        else if (iModel.TagManager.IsArtworkContainer(aMediaDatum))
                        {
                            ShowViewModel<MyMusicArtworkViewModel, MediaEndpointNavigationParameters>(
                                CreateChildNavigationParameters(aMediaDatum));
                        }
                        else if (aMediaDatum.Type.Count() == 1
                            && !Parameters.MediaEndpointType.IsMyMusicEndpoint()) // Ends up causing weird behaviour if MyMusic is show'n a Track
                        {
                            if (Parameters.MediaEndpointType == MediaEndpointType.Podcast)
                            {
                                ShowViewModel<SimpleHeaderTrackViewModel, MediaEndpointNavigationParameters>(
                                    CreateChildNavigationParameters(aMediaDatum));
                            }
                            else if (Parameters.MediaEndpointType == MediaEndpointType.Tidal)
                            {
                                ShowViewModel<SimpleHeaderWithActionsTrackViewModel, MediaEndpointNavigationParameters>(
                                    CreateChildNavigationParameters(aMediaDatum));
                            }
                            else if (Parameters.MediaEndpointType == MediaEndpointType.CalmRadio)
                            {
                                ShowViewModel<SimpleHeaderWithArtworkTrackViewModel, MediaEndpointNavigationParameters>(
                                    CreateChildNavigationParameters(aMediaDatum));
                            }
                            else
                            {
                                ShowViewModel<MyMusicTrackViewModel, MediaEndpointNavigationParameters>(
                                    CreateChildNavigationParameters(aMediaDatum));
                            }
                        }
                        else
                        {
                            if (aSupportsList)
                            {
                                ShowViewModel<MyMusicViewModel, MediaEndpointNavigationParameters>(
                                    CreateChildNavigationParameters(aMediaDatum));
                            }
                            else
                            {
                                // Same artwork test as for artists: the grid-capable
                                // MyMusicViewModel when artwork is found, the track list
                                // otherwise.
                                HasArtwork(aMediaDatum, (bool result) =>
                                {
                                    if (result)
                                    {
                                        ShowViewModel<MyMusicViewModel, MediaEndpointNavigationParameters>(
                                            CreateChildNavigationParameters(aMediaDatum));
                                    }
                                    else
                                    {
                                        ShowViewModel<MyMusicTrackViewModel, MediaEndpointNavigationParameters>(
                                            CreateChildNavigationParameters(aMediaDatum));
                                    }
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Playable items need an audio URI; without one the user sees a
                    // TrackUnavailable error and nothing is played.
                    if (aMediaDatum[iModel.TagManager.Audio.Uri] == null)
                    {
                        // If the user clicked on a container that doesn't have a 'url' then 
                        //  we need to tell them that
                        Mvx.Resolve<IMvxMessenger>()
                            .Publish(new MessageNotification(this, EMessageNotificationType.Error,
                                EMessageNotification.TrackUnavailable));
                        return;
                    }
                    else
                    {
                        // Goes through PlayNow, so a station or a mix plays directly on the room
                        // rather than through the playlist writer.
                        PlayNow(
                            new List<IMediaDatum>

                        {
                            aMediaDatum
                        });

                    }
                }
            }
        }

        /// <summary>
        /// Only the endpoint type, the id and the datum are passed down, so the child starts with
        /// no selection and no stored index.
        /// </summary>
        private MediaEndpointNavigationParameters CreateChildNavigationParameters(IMediaDatum aMediaDatum)
        {
            return new MediaEndpointNavigationParameters
            {
                MediaEndpointType = Parameters.MediaEndpointType,
                MediaEndpointId = Parameters.MediaEndpointId,
                DatumJson = iModel.TagManager.SerializeDatum(aMediaDatum)
            };
        }
        
        /// <summary>
        /// Answers "show as grid?" through the callback: Auto samples the container's artwork, Grid
        /// answers true and List answers false. The callback may run later, when the sample
        /// finishes.
        /// </summary>
        private void HasArtwork(IMediaDatum aMediaDatum, Action<bool> aOnHasArtwork)
        {
            // Only one sample is live at a time; starting a new one cancels the token of the
            // earlier one.
            if (iHasArtworkCancellationToken != null)
            {
                iHasArtworkCancellationToken.Cancel();
                iHasArtworkCancellationToken = null;
            }

            if (disposed)
            {
                return;
            }

            if (iModel.Settings.BrowseView == EBrowseView.Auto)
            {
                if (iMediaEndpoint != null)
                {
                    iHasArtworkCancellationToken = new CancellationTokenSource();
                    var helper = new ContainerArtworkSampler(iModel, SnapshotPageSize);
                    helper.Sample(iMediaEndpoint, aMediaDatum, iHasArtworkCancellationToken.Token, aOnHasArtwork);
                }
                else
                {
                    // With no endpoint there is nothing to sample, so Auto falls back to the list
                    // answer.
                    aOnHasArtwork(false);
                }
            }
            else if (iModel.Settings.BrowseView == EBrowseView.Grid)
            {
                aOnHasArtwork(true);
            }
            else if (iModel.Settings.BrowseView == EBrowseView.List)
            {
                aOnHasArtwork(false);
            }
            
        }

        /// <summary>
        /// Checks Parameters for null because the base can read this before navigation parameters
        /// are set; in that case the base size is used.
        /// </summary>
        protected override UInt32 SnapshotPageSize
        {
            get
            {
                if (Parameters != null &&
                    Parameters.MediaEndpointType == MediaEndpointType.Tidal)
                {
                    return kTidalSnapshotPageSize;
                }
                else
                {
                    return base.SnapshotPageSize;
                }
            }
        }

        /// <summary>
        /// Used by the first-item watcher: a datum is handled as a tap, while null opens a blank
        /// screen so no stale child stays shown.
        /// </summary>
        public ICommand CommandAutoSet
        {
            get
            {
                return new MvxCommand<IMediaDatum>(d =>
                {
                    //If no item, need to slide away
                    if (d == null)
                    {
                        ShowViewModel<BlankViewModel, NavigationParameters>(new NavigationParameters());
                    }
                    else
                    {
                        CommandSet.Execute(d);
                    }
                });
            }
        }

        /// <summary>
        /// An empty list is ignored. A single station or mix with a URI plays straight on the room
        /// when one is set; everything else is collected into tracks and written through the
        /// playlist writer.
        /// </summary>
        protected void PlayNow(IList<IMediaDatum> aList)
        {
            if (aList.Count == 0)
            {
                return;
            }

            if (aList.Count == 1
                && iRoom != null)
            {
                var datum = aList[0];
                // A datum without a URI tag yields null here, so it skips the direct-play branch
                // and goes to the writer.
                var uri = datum != null ? datum[iTagManager.Audio.Uri]?.Value : null;
                if (datum != null
                    && !String.IsNullOrEmpty(uri))
                {
                    if (iTagManager.IsStation(datum))
                    {
                        iRoom.Play(uri, datum);

                        //Notify that program is now playing
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Info, EMessageNotification.SetStation));
                        return;
                    }

                    if (iTagManager.IsMix(datum))
                    {
                        iRoom.PlayMix(uri);
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Info, EMessageNotification.SetMix));
                        return;
                    }
                }
            }
            
            // Reached for multiple datums, for a single datum that is neither a station nor a mix,
            // or when no room is set yet.
            if (iPlaylistWriter != null)
            {
                CollectAndPlay(aList, iPlaylistWriter.Play);
            }
        }

        protected void PlayNext(IList<IMediaDatum> aList)
        {
            if (iPlaylistWriter != null)
            {
                CollectAndPlay(aList, iPlaylistWriter.PlayNext);
            }
        }

        protected void PlayLater(IList<IMediaDatum> aList)
        {
            if (iPlaylistWriter != null)
            {
                CollectAndPlay(aList, iPlaylistWriter.PlayLater);
            }
        }


        /// <summary>
        /// Expands the datums into tracks asynchronously and passes them to the given writer
        /// method. Progress, failure and success are reported to the user through messenger
        /// notifications rather than returned to the caller.
        /// </summary>
        private void CollectAndPlay(IEnumerable<IMediaDatum> datums, Func<IEnumerable<IMediaDatum>, Task> taskFn)
        {
            var messenger = Mvx.Resolve<IMvxMessenger>();

            // Notify that we are playing and collecting tracks...
            messenger.Publish(new MessageNotification(this, EMessageNotificationType.Info, EMessageNotification.CollectingTracks));

            // The collector receives the current endpoint, the shared cancellation token and the
            // user's language as the only language entry.
            CreateTrackCollector()
                .Collect(iMediaEndpoint, datums, trackCollectionCancellationToken.Token, new[] { Mvx.Resolve<ILocalisedTextProvider>().Language }).ContinueWith(tracksTask =>
                {
                    if (tracksTask.IsCanceled)
                    {
                        // If task is cancelled, we quietly fail
                        return;
                    }

                    if (tracksTask.IsFaulted)
                    {
                        // If it has faulted, then we log that we failed to collect the tracks
                        messenger.Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.AppendDsTrackFailed, tracksTask.Exception.Message));
                        return;
                    }

                    // This is in case the datums we have don't have containers in
                    // them that there are tracks in.
                    var tracks = tracksTask.Result.Where(track => !(track is UnavailableMediaDatum));
                    if (tracks.Any() == false)
                    {
                        messenger.Publish(new MessageNotification(this, EMessageNotificationType.Error,
                            EMessageNotification.AppendDsTrackFailed, "No tracks found"));
                    }

                    // The writer's result is checked in a second continuation: a fault publishes
                    // its message, success publishes a singular or plural notice; with 3 tracks
                    // the plural notice carries 3.
                    taskFn(tracks).ContinueWith(t =>
                    {
                        // If playlistwriter failed to write.
                        if (t.IsFaulted)
                        {
                            messenger.Publish(new MessageNotification(this, EMessageNotificationType.Error,
                                EMessageNotification.AppendDsTrackFailed,
                                t.Exception.Message));
                            return;
                        }
                        // message for success
                        if (tracks.Count() == 1)
                        {
                            messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success,
                                EMessageNotification.AppendDsTrackSuccess));
                        }
                        else
                        {
                            messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success,
                            EMessageNotification.AppendDsTracksSuccess,
                                tracks.Count()));
                        }

                    });
                });
        }

        /// <summary>
        /// Virtual so a subclass can use its own collector; the default applies the standard policy
        /// with the 1000-item cap on the watchable thread.
        /// </summary>
        protected virtual ITrackCollector CreateTrackCollector()
        {
            StandardTrackCollectorPolicy trackPolicy = new StandardTrackCollectorPolicy(iModel.TagManager, kTrackCollectorMax);
            return new TrackCollector(iModel.WatchableThread, trackPolicy);
        }

        /// <summary>
        /// An endpoint that is an ITuneInEndpoint and not signed in sends the user to the password
        /// screen and changes nothing. Otherwise each datum is set or cleared through the
        /// favourites manager.
        /// </summary>
        protected void Favourite(IList<IMediaDatum> aList, Boolean aState)
        {
            if (iMediaEndpoint is ITuneInEndpoint && 
                (iMediaEndpoint as ITuneInEndpoint).IsAuthenticated == false)
            {
                ShowViewModel<TuneInPasswordViewModel>();
                return;
            }

            foreach (var item in aList)
            {
                iModel.FavouritesManager.SetFavourited(item, aState, () =>
                {
                    var messenger = Mvx.Resolve<IMvxMessenger>();
                    // The notice chosen depends on the size of the whole list, not on the single
                    // item whose callback runs; aState picks the added or removed text.
                    if (aList.Count > 1)
                    {
                        messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success,
                                        aState ?
                                            EMessageNotification.AppendYourFavouritesListSuccess :
                                            EMessageNotification.RemovedFromFavourites,
                                            aList.Count));
                    }
                    else
                    {
                        messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success,
                                        aState ?
                                            EMessageNotification.AppendYourFavouritesSuccess :
                                            EMessageNotification.RemovedFromFavourites));
                    }
                });
            }
        }

        /// <summary>
        /// Returns the actions that every selected datum allows. One datum with no actions makes
        /// the whole result empty, and an empty selection also yields an empty list.
        /// </summary>
        public IList<EActions> AvailableActions(IList<IMediaDatum> aMediaDatums)
        {
            var actions = new List<EActions>();

            if (aMediaDatums.Count() > 0)
            {
                var first = true;

                foreach (var datum in aMediaDatums)
                {
                    var datumActions = AvailableActions(datum);

                    if (datumActions.Any() == false)
                    {
                        return new List<EActions>();
                    }

                    if (first)
                    {
                        // The first datum seeds the list; later datums can only remove actions
                        // from it, except that a Favourite can replace an UnFavourite.
                        actions.AddRange(datumActions);
                    }
                    else
                    {
                        //Remove all actions that can only be used with one datum
                        actions.Remove(EActions.EA_ContainerInformation);
                        actions.Remove(EActions.EA_AlbumInformation);
                        actions.Remove(EActions.EA_PlaylistInformation);
                        actions.Remove(EActions.EA_TrackInformation);
                        actions.Remove(EActions.EA_RadioInformation);
                        actions.Remove(EActions.EA_ShowInformation);
                        actions.Remove(EActions.EA_PinItem);

                        if (datumActions.Contains(EActions.EA_AddTo) == false)
                        {
                            actions.Remove(EActions.EA_AddTo);
                        }
                        // PlayNow is dropped only when a later datum offers PlayNow without
                        // PlayNext or PlayLater, which is what AvailableActions gives a station.
                        if (datumActions.Contains(EActions.EA_PlayNow) == true
                            && datumActions.Contains(EActions.EA_PlayNext) == false
                            && datumActions.Contains(EActions.EA_PlayLater) == false)
                        {
                            actions.Remove(EActions.EA_PlayNow);
                        }
                        if (datumActions.Contains(EActions.EA_PlayNext) == false)
                        {
                            actions.Remove(EActions.EA_PlayNext);
                        }
                        if (datumActions.Contains(EActions.EA_PlayLater) == false)
                        {
                            actions.Remove(EActions.EA_PlayLater);
                        }
                        // A mixed selection shows Favourite: if a later datum is not yet
                        // favourited, an UnFavourite from earlier datums becomes Favourite.
                        // Example: favourited, then unfavourited gives Favourite.
                        if (datumActions.Contains(EActions.EA_Favourite))
                        {
                            if (actions.Remove(EActions.EA_UnFavourite) == true)
                            {
                                actions.Add(EActions.EA_Favourite);
                            }
                        }
                    }

                    first = false;
                }
            }

            return actions;
        }

        /// <summary>
        /// Watches snapshot index 0 and, when its item appears, reports through aCallback whether
        /// it should be auto-selected and then opens it through CommandAutoSet. It does nothing if
        /// the parameters forbid this or the view model is disposed.
        /// </summary>
        public void NavigateDownOnFirstItem(System.Action<Boolean> aCallback)
        {
            if (Parameters.PreventNavigateDownOnFirstItem)
            {
                return;
            }

            if (disposed)
            {
                return;
            }

            // Any earlier first-item watcher is replaced, so only one callback chain is live.
            if (iFirstItemWatcher != null)
            {
                iFirstItemWatcher.Dispose();
            }

            // We are done waiting for the first item to render so now we start looking for the actual
            // items currently in the snapshot
            iFirstItemWatcher = new SnapshotItemCacheWatcher(iModel.WatchableThread, this, 0, (item, initial) =>
            {
                if (disposed)
                {
                    return;
                }

                // The first report always runs. Later reports run only for non-initial changes,
                // and only while ShouldReselectFirstItemOnSnapshotChange is true.
                if (iFirstItemCalledBack == false || (!initial && ShouldReselectFirstItemOnSnapshotChange))
                {
                    // get the first item, now that we know they are there
                    var shouldSelect = iModel.TagManager.ShouldAutoSelectFirstItem(item);
                    aCallback(shouldSelect);

                    // When the first item should not be auto-selected, null is passed on, which
                    // opens the blank screen.
                    IMediaDatum setItem = shouldSelect ? item : null;

                    // While suspended, the navigation is stored and run by OnResume instead.
                    if (iIsSuspended == true)
                    {
                        iAutoSetOnResume = () => CommandAutoSet.Execute(setItem);
                    }
                    else
                    {
                        CommandAutoSet.Execute(setItem);
                    }

                    iFirstItemCalledBack = true;
                }
            });
        }

        /// <summary>
        /// Subclasses return false to keep the first auto-selection when the snapshot later
        /// changes.
        /// </summary>
        protected virtual bool ShouldReselectFirstItemOnSnapshotChange
        {
            get
            {
                return true;
            }
        }

        private void DisposeSnapshotIndexTracker()
        {
            if (iSnapshotIndexTracker != null)
            {
                iSnapshotIndexTracker.Dispose();
                iSnapshotIndexTracker = null;
            }
        }

        /// <summary>
        /// Replaces the tracker for the new selection; the tracker's callback writes SelectedIndex
        /// and through it Parameters.
        /// </summary>
        private void UpdateSelectedIndex(IMediaDatum aMediaDatum)
        {
            DisposeSnapshotIndexTracker();

            if (aMediaDatum != null)
            {
                iSnapshotIndexTracker = new SnapshotItemIndexTracker(iModel.WatchableThread, this, aMediaDatum, (int index) =>
                {
                    SelectedIndex = index;
                });
            }
            else
            {
                SelectedIndex = -1;
            }
        }
        
        /// <summary>
        /// Builds the actions for one datum. Datums with Type entries, other than episodes and
        /// stations, get container actions; stations, episodes and Type-less items get item
        /// actions.
        /// </summary>
        private IList<EActions> AvailableActions(IMediaDatum aMediaDatum)
        {
            var actions = new List<EActions>();
            if (aMediaDatum != null)
            {
                // Play actions need the room to accept inserts and the datum to be a container or
                // a track with a URI, as InsertAllowed checks.
                if (InsertAllowed(aMediaDatum))
                {
                    actions.Add(EActions.EA_PlayNow);
                    actions.Add(EActions.EA_PlayNext);
                    actions.Add(EActions.EA_PlayLater);
                }

                if (CanPin(aMediaDatum))
                {
                    actions.Add(EActions.EA_PinItem);
                }

                if (aMediaDatum.Type.Count() > 0
                    && !iModel.TagManager.IsEpisode(aMediaDatum)
                    && !iModel.TagManager.IsStation(aMediaDatum))
                {
                    if (InsertAllowed(aMediaDatum))
                    {
                        actions.Add(EActions.EA_AddTo);
                    }

                    if (iModel.FavouritesManager.CanFavourite(aMediaDatum))
                    {
                        if (iModel.FavouritesManager.IsFavourited(aMediaDatum))
                        {
                            actions.Add(EActions.EA_UnFavourite);
                        }
                        else
                        {
                            actions.Add(EActions.EA_Favourite);
                        }
                    }

                    if (iModel.TagManager.IsPlaylist(aMediaDatum))
                    {
                        actions.Add(EActions.EA_PlaylistInformation);
                    }
                    else if (iModel.TagManager.IsAlbum(aMediaDatum))
                    {
                        actions.Add(EActions.EA_AlbumInformation);
                    }
                    else
                    {
                        actions.Add(EActions.EA_ContainerInformation);
                    }
                }
                else
                {
                    // Stations keep PlayNow only, because they are started directly on the room.
                    if (iModel.TagManager.IsStation(aMediaDatum))
                    {
                        actions.Remove(EActions.EA_PlayNext);
                        actions.Remove(EActions.EA_PlayLater);
                    }
                    if (!iModel.TagManager.IsStation(aMediaDatum) && InsertAllowed(aMediaDatum))
                    {
                        actions.Add(EActions.EA_AddTo);
                    }

                    if (iModel.FavouritesManager.CanFavourite(aMediaDatum))
                    {
                        if (iModel.FavouritesManager.IsFavourited(aMediaDatum))
                        {
                            actions.Add(EActions.EA_UnFavourite);
                        }
                        else
                        {
                            actions.Add(EActions.EA_Favourite);
                        }
                    }

                    if (iModel.TagManager.IsStation(aMediaDatum))
                    {
                        actions.Add(EActions.EA_RadioInformation);
                    }
                    else if (iModel.TagManager.IsShow(aMediaDatum))
                    {
                        actions.Add(EActions.EA_ShowInformation);
                    }
                    else
                    {
                        actions.Add(EActions.EA_TrackInformation);
                    }
                }
            }

            return actions;
        }

        private bool CanPin(IMediaDatum datum)
        {
            return pinsController.CanPin(datum);
        }
        /// <summary>
        /// True only while the room accepts inserts, and only for a datum with Type entries or an
        /// item carrying an audio URI.
        /// </summary>
        private Boolean InsertAllowed(IMediaDatum aMediaDatum)
        {
            return iInsertAvailable &&
                (aMediaDatum.Type.Count() > 0
                || (aMediaDatum.Type.Count() == 0
                && aMediaDatum[iModel.TagManager.Audio.Uri] != null));
        }


        /// <summary>
        /// Runs whenever the endpoint watcher reports, and on retry. The old reader and session are
        /// always disposed first; a new pair is built only for a non-null endpoint.
        /// </summary>
        private void UpdateMediaEndpoint(INeverNull<IProxyMediaEndpoint> aMediaEndpoint)
        {
            iModel.Log.Write(String.Format("~MediaEndpointViewModel UpdateMediaEndpoint ({0}) - {1}", iId, aMediaEndpoint.Value?.Id));

            DisposeExistingReader();

            iMediaEndpoint = aMediaEndpoint.Value;

            if (aMediaEndpoint.Value != null)
            {
                // The reader is created before the controller because the controller is given it,
                // and the snapshot is requested straight away.
                iSnapshotReader = CreateReader();
                iSessionController = CreateSessionController(iSnapshotReader, iMediaEndpoint);
                iSessionController.GenerateSnapshot();
            }
        }

        /// <summary>
        /// InsertAvailable is reset to false and announced before the watcher and writer are
        /// released, so play actions are withdrawn until a new room reports.
        /// </summary>
        private void DisposeRoomStateWatchers()
        {
            iInsertAvailable = false;
            RaisePropertyChanged(() => InsertAvailable);
            if (iWatcherInsertAvailable != null)
            {
                iWatcherInsertAvailable.Dispose();
                iWatcherInsertAvailable = null;
            }

            if (iPlaylistWriter != null)
            {
                iPlaylistWriter.Dispose();
                iPlaylistWriter = null;
            }
        }

        /// <summary>
        /// The room is recorded even after disposal, but a writer and its insert watcher are only
        /// created while the view model is live and a room is present.
        /// </summary>
        private void UpdateRoom(IModelRoom aModelRoom)
        {
            DisposeRoomStateWatchers();

            iRoom = aModelRoom.Room;
            if (aModelRoom.Room != null && !disposed)
            {
                iPlaylistWriter = iModel.PlaylistWriterManager.GetWriter(aModelRoom.Room);


                // The watcher keeps iInsertAvailable in step with the writer and raises
                // InsertAvailable on each change.
                iWatcherInsertAvailable = iPlaylistWriter.InsertAvailable.CreateWatcher(
                    insertAvailable =>
                    {
                        iInsertAvailable = insertAvailable;
                        RaisePropertyChanged(() => InsertAvailable);
                    });
            }
        }

    }
}
