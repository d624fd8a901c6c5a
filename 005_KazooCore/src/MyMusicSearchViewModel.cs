/*
 * Backs one tab of search results for a single tag on a media endpoint. Initialisation captures
 * the tag, the search text and a display hint from the parameters and watches for search changes
 * before running base initialisation; CreateSessionController then builds a search session for
 * that tag and text. Snapshot updates set Count and push the loading state to TabLoaded until the
 * search changes, after which both keep their last values. Title maps the endpoint type and tag to
 * a localised label.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Kazoo.Core.Models;
using Kazoo.Core.Controllers;
using MvvmCross.Core.ViewModels;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Platform;
using CyreTro.Os.App;
using Task = System.Threading.Tasks.Task;

namespace Kazoo.Core
{
    public class MyMusicSearchViewModel : MediaEndpointViewModel<MediaEndpointSearchTabbedNavigationParameters>, ISearchTabViewModel
    {
        private const string kPlaylistsTab = "tab_playlists";
        private const string kStationsTab = "tab_stations";
        private const string kShowsTab = "tab_shows";
        private const string kStationShowingArtistsTab = "tab_stations_showing_artists";
        private const string kAlbumsTab = "tab_albums";
        private const string kArtistsTab = "tab_artists";
        private const string kTracksTab = "tab_tracks";
        private const string kClassicalTab = "tab_classical";
        private const string kSearchResults = "tab_search_results";
        /// <summary>
        /// Copied from the parameters at initialisation.
        /// </summary>
        private bool iPresentationHintSimpleView;
        private ITag iTag;
        /// <summary>
        /// The query this tab runs; it is fixed at initialisation.
        /// </summary>
        private string iSearch;
        private int iCount;
        /// <summary>
        /// Starts false and replays its latest value to new subscribers.
        /// </summary>
        private BehaviorSubject<bool> iTabLoaded;
        private IDisposable iWhenSearchChangesSubscription;
        /// <summary>
        /// Set by any search change and never cleared; once set, Count and TabLoaded stop updating.
        /// </summary>
        private bool iSearchChanged;
        private bool disposed = false;

        public MyMusicSearchViewModel(IModel aModel) : base(aModel)
        {
            iTabLoaded = new BehaviorSubject<bool>(false);
        }

        public bool PresentationHintSimpleView
        {
            get
            {
                return iPresentationHintSimpleView;
            }
        }

        public override bool IsRoot
        {
            get
            {
                return true;
            }
        }

        public string Title
        {
            get
            {
                // Device endpoints always read Search Results; otherwise the tag decides. The
                // Artist tag gives "Stations Showing Artists" on a KazooServer endpoint and
                // "Artists" elsewhere. Track and Title both map to Tracks, Album and AlbumTitle to
                // Albums, and any tag not listed falls back to Search Results.
                ILocalisedTextProvider localisedTextProvider = Mvx.Resolve<ILocalisedTextProvider>();
                ITagManager tagManager = iModel.TagManager; 
                Tuple<string, string> tab = Tuple.Create(string.Empty, string.Empty);
                
                if(Parameters.MediaEndpointType == MediaEndpointType.Device)
                {
                    tab = Tuple.Create(kSearchResults, "Search Results");
                }
                else if (iTag.Id == tagManager.Audio.Artist.Id)
                {
                    tab = Parameters.MediaEndpointType == MediaEndpointType.KazooServer ? Tuple.Create(kStationShowingArtistsTab, "Stations Showing Artists") : Tuple.Create(kArtistsTab, "Artists"); 
                }
                else if (iTag.Id == tagManager.Audio.Track.Id || iTag.Id == tagManager.Audio.Title.Id)
                {
                    tab = Tuple.Create(kTracksTab, "Tracks");
                }
                else if (iTag.Id == tagManager.Audio.Album.Id || iTag.Id == tagManager.Audio.AlbumTitle.Id)
                {
                    tab = Tuple.Create(kAlbumsTab, "Albums");
                }
                else if (iTag.Id == tagManager.Playlist.Playlist.Id)
                {
                    tab = Tuple.Create(kPlaylistsTab, "Playlists");
                }
                else if (iTag.Id == tagManager.Radio.Station.Id)
                {
                    tab = Tuple.Create(kStationsTab, "Stations");
                }
                else if(iTag.Id == tagManager.Radio.Show.Id)
                {
                    tab = Tuple.Create(kShowsTab, "Shows");
                }
                else if (iTag.Id == tagManager.Audio.Composer.Id)
                {
                    tab = Tuple.Create(kClassicalTab, "Classical");
                }
                else
                {
                    tab = Tuple.Create(kSearchResults, "Search Results");
                }

                return localisedTextProvider.Text(tab.Item1, tab.Item2);
            }
        }

        public ITag Tag
        {
            get
            {
                return iTag;
            }
        }

        public string MediaEndpointId
        {
            get
            {
                return iMediaEndpointId;
            }
        }

        public int Count
        {
            get
            {
                return iCount;
            }
            // Private, so only snapshot updates change it; every set raises a change, so it is set
            // only when the value differs.
            private set
            {
                iCount = value;
                RaisePropertyChanged(() => Count);
            }
        }

        public IObservable<bool> TabLoaded
        {
            get
            {
                return iTabLoaded;
            }
        }

        protected override void OnInitialised()
        {
            // All of this is in place before base initialisation; the search subscription starts
            // here so that a change during the first load is already seen.
            iTag = iModel.TagManager[Parameters.TagId];
            iPresentationHintSimpleView = Parameters.PresentationHintSimpleView;
            iSearch = Parameters.Search;
            iWhenSearchChangesSubscription = iModel.Search.WhenSearchChanges.Subscribe(_ =>
                {
                    iSearchChanged = true;
                });

            base.OnInitialised();
        }

        protected override SessionController CreateSessionController(IUpdateableSessionModel<IMediaDatum> aUpdatableSessionModel, IProxyMediaEndpoint aMediaEndpoint)
        {
            // Searches for iSearch within iTag in the current language; errors go to SessionError.
            return new Kazoo.Core.Controllers.SessionSearchController(iId, aUpdatableSessionModel, aMediaEndpoint, iTag, iSearch, new string[] { Mvx.Resolve<ILocalisedTextProvider>().Language }, SessionError);
        }

        protected override void UpdateSnapshot(VirtualSnapshot<IMediaDatum> aSnapshot, IEnumerable<uint> aAlphaMap)
        {
            base.UpdateSnapshot(aSnapshot, aAlphaMap);

            // Once the search has changed, this tab's results are for the old text, so Count and
            // TabLoaded stop updating.
            if(!iSearchChanged)
            {
                int count = 0;

                // A null snapshot counts as zero results.
                if(aSnapshot != null)
                {
                    count = aSnapshot.Count;
                }
                else
                {
                    count = 0;
                }

                // A change is raised only when the value really differs: 5 to 5 raises nothing,
                // while 5 to 0 does.
                if(count != Count)
                {
                    Count = count;
                }

                // Pushes true once loading has finished.
                iTabLoaded.OnNext(!Loading);
            }
        }

        public bool TabSelected
        {
            get
            {
                return Parameters.Selected;
            }

            set
            {
                // Stored on the parameters object.
                Parameters.Selected = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The subject and the subscription are released only once, after base disposal.
            if(disposing && !disposed)
            {
                disposed = true;
                iTabLoaded.Dispose();

                if(iWhenSearchChangesSubscription != null)
                {
                    iWhenSearchChangesSubscription.Dispose();
                    iWhenSearchChangesSubscription = null;
                }
            }
        }
    }
}
