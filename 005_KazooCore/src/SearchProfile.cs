/*
 * Declares the search configurations for each content service. Each SearchProfile subclass fixes
 * an endpoint id, an availability flag, whether a wildcard is appended to queries, and an ordered
 * list of tabs. Each tab pairs a localised title with the tag it searches and a simple-view hint.
 * Titles come from ILocalisedTextProvider, resolved through Mvx when the profile is constructed,
 * with an English fallback passed next to each key. Tab order is the order of the Add calls;
 * UnavailableSearchProfile has no tabs, no availability and an empty endpoint id.
 */
using System.Collections.Generic;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// Properties are set only in the constructor.
    /// </summary>
    class SearchTabProfile : ISearchTabProfile
    {
        public SearchTabProfile(string aTitle, ITag aTag, bool aPresentationHintSimpleView)
        {
            Title = aTitle;
            Tag = aTag;
            PresentationHintSimpleView = aPresentationHintSimpleView;
        }

        public string Title { get; private set; }

        public ITag Tag { get; private set; }

        public bool PresentationHintSimpleView { get; private set; }
    }

    class TidalSearchProfile : SearchProfile
    {
        const string kAlbumsTab = "tab_albums";
        const string kArtistsTab = "tab_artists";
        const string kTracksTab = "tab_tracks";
        const string kPlaylistsTab = "tab_playlists";

        public TidalSearchProfile(IWatchableThread aThread, ITagManager aTagManager, bool aAvailable)
            : base(aThread, "tidal", aAvailable, false)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            // Four tabs (artists, tracks, albums, playlists), none with the simple-view hint.
            Add(new SearchTabProfile(provider.Text(kArtistsTab, "Artists"), aTagManager.Audio.Artist, false));
            Add(new SearchTabProfile(provider.Text(kTracksTab, "Tracks"), aTagManager.Audio.Track, false));
            Add(new SearchTabProfile(provider.Text(kAlbumsTab, "Albums"), aTagManager.Audio.Album, false));
            Add(new SearchTabProfile(provider.Text(kPlaylistsTab, "Playlists"), aTagManager.Playlist.Playlist, false));
        }
    }

    class QobuzSearchProfile : SearchProfile
    {
        const string kAlbumsTab = "tab_albums";
        const string kArtistsTab = "tab_artists";
        const string kTracksTab = "tab_tracks";
        const string kPlaylistsTab = "tab_playlists";

        public QobuzSearchProfile(IWatchableThread aThread, ITagManager aTagManager, bool aAvailable)
            : base(aThread, "qobuz", aAvailable, false)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            // Same tab set and order as TidalSearchProfile, under the "qobuz" endpoint.
            Add(new SearchTabProfile(provider.Text(kArtistsTab, "Artists"), aTagManager.Audio.Artist, false));
            Add(new SearchTabProfile(provider.Text(kTracksTab, "Tracks"), aTagManager.Audio.Track, false));
            Add(new SearchTabProfile(provider.Text(kAlbumsTab, "Albums"), aTagManager.Audio.Album, false));
            Add(new SearchTabProfile(provider.Text(kPlaylistsTab, "Playlists"), aTagManager.Playlist.Playlist, false));
        }
    }

    class TuneInSearchProfile : SearchProfile
    {
        const string kStationsTab = "tab_stations";
        const string kShowsTab = "tab_shows";
        const string kStationShowingArtistsTab = "tab_stations_showing_artists";

        public TuneInSearchProfile(IWatchableThread aThread, ITagManager aTagManager, bool aAvailable)
            : base(aThread, "tunein", aAvailable, false)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            Add(new SearchTabProfile(provider.Text(kStationsTab, "Stations"), aTagManager.Radio.Station, false));
            Add(new SearchTabProfile(provider.Text(kShowsTab, "Shows"), aTagManager.Radio.Show, false));
            // This tab searches by the audio artist tag rather than a radio tag.
            Add(new SearchTabProfile(provider.Text(kStationShowingArtistsTab, "Stations showing artists"), aTagManager.Audio.Artist, false));
        }
    }

    class DeezerSearchProfile : SearchProfile
    {
        const string kAlbumsTab = "tab_albums";
        const string kArtistsTab = "tab_artists";
        const string kTracksTab = "tab_tracks";
        const string kPlaylistsTab = "tab_playlists";

        public DeezerSearchProfile(IWatchableThread thread, ITagManager tagManager, bool available)
            : base(thread, "deezer.com", available, false)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            // Albums comes first here, and Artists is the only tab with the simple-view hint on.
            Add(new SearchTabProfile(provider.Text(kAlbumsTab, "Albums"), tagManager.Audio.Album, false));
            Add(new SearchTabProfile(provider.Text(kArtistsTab, "Artists"), tagManager.Audio.Artist, true));
            Add(new SearchTabProfile(provider.Text(kPlaylistsTab, "Playlists"), tagManager.Playlist.Playlist, false));
            Add(new SearchTabProfile(provider.Text(kTracksTab, "Tracks"), tagManager.Audio.Track, false));
        }
    }

    class RalvivelRadioSearchProfile : SearchProfile
    {
        const string kStationsTab = "tab_stations";

        public RalvivelRadioSearchProfile(IWatchableThread thread, ITagManager tagManager, bool available)
            : base(thread, "deezer.com", available, false)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            // A single Stations tab searched by the radio station tag.
            Add(new SearchTabProfile(provider.Text(kStationsTab, "Stations"), tagManager.Radio.Station, false));
        }
    }

    class MyMusicSearchProfile : SearchProfile
    {
        const string kAlbumsTab = "tab_albums";
        const string kArtistsTab = "tab_artists";
        const string kTracksTab = "tab_tracks";
        const string kClassicalTab = "tab_classical";

        public MyMusicSearchProfile(IWatchableThread aThread, ITagManager aTagManager, bool aAvailable, bool aPresentationHintSimpleView)
            : base(aThread, "music", aAvailable, true)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            // Appends a wildcard. Classical searches by composer, Tracks by title and Albums by
            // album title, and every tab takes the caller's simple-view hint.
            Add(new SearchTabProfile(provider.Text(kArtistsTab, "Artists"), aTagManager.Audio.Artist, aPresentationHintSimpleView));
            Add(new SearchTabProfile(provider.Text(kClassicalTab, "Classical"), aTagManager.Audio.Composer, aPresentationHintSimpleView));
            Add(new SearchTabProfile(provider.Text(kTracksTab, "Tracks"), aTagManager.Audio.Title, aPresentationHintSimpleView));
            Add(new SearchTabProfile(provider.Text(kAlbumsTab, "Albums"), aTagManager.Audio.AlbumTitle, aPresentationHintSimpleView));
        }
    }

    class DeviceSearchProfile : SearchProfile
    {
        const string kSearchResultsTab = "tab_search_results";

        public DeviceSearchProfile(IWatchableThread aThread, ITagManager aTagManager, bool aAvailable, bool aPresentationHintSimpleView)
            : base(aThread, "music", aAvailable, true)
        {
            ILocalisedTextProvider provider = Mvx.Resolve<ILocalisedTextProvider>();
            // A single tab that searches by title on the "music" endpoint, with a wildcard
            // appended.
            Add(new SearchTabProfile(provider.Text(kSearchResultsTab, "Search Results"), aTagManager.Audio.Title, aPresentationHintSimpleView));
        }
    }

    class UnavailableSearchProfile: SearchProfile
    {
        public UnavailableSearchProfile(IWatchableThread aThread)
            : base(aThread, string.Empty, false, false)
        {
        }
    }

    abstract class SearchProfile : ISearchProfile
    {
        List<ISearchTabProfile> iTabs;
        public SearchProfile(IWatchableThread aThread, string aEndpointId, bool aAvailable, bool appendWildcard)
        {
            iTabs = new List<ISearchTabProfile>();
            EndpointId = aEndpointId;
            Available = aAvailable;
            AppendWildcard = appendWildcard;
        }

        /// <summary>
        /// Only subclasses add tabs, and only from their constructors.
        /// </summary>
        protected void Add(ISearchTabProfile aTab)
        {
            iTabs.Add(aTab);
        }

        public string EndpointId
        {
            get;
            private set;
        }

        public bool Available
        {
            get;
            private set;
        }

        public bool AppendWildcard
        {
            get;
            private set;
        }

        public IEnumerable<ISearchTabProfile> Tabs
        {
            get 
            { 
                // Returns the list itself rather than a copy.
                return iTabs; 
            }
        }
    }
}
