/*
 * Backs one tab of an endpoint's music view, listing the items for a single tag. Initialisation
 * resolves the tag and title from the navigation parameters, and CreateSessionController builds a
 * list session for that tag in the current language. Each snapshot update raises a Count change
 * and pushes the loading state to TabLoaded. Title comes from the parameters or, when they give
 * none, from a localisation lookup keyed on the tag.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Platform;
using CyreTro.Os.App;
using Task = System.Threading.Tasks.Task;

namespace Kazoo.Core
{
    public class MyMusicListViewModel : MediaEndpointViewModel<MediaEndpointTabbedNavigationParameters>, IMediaEndpointTabViewModel
    {
        private const string kDiscoverTab = "tab_discover";
        private const string kPurchasedTab = "tab_purchased";
        private const string kMyQobuzTab = "tab_my_qobuz";
        private const string kMyCalmRadioTab = "tab_my_calmradio";
        
        private const string kWhatsNewTab = "tab_whatsnew";
        private const string kTidalRisingTab = "tab_tidal_rising";
        private const string kGenresTab = "tab_genres";
        private const string kPlaylistsTab = "tab_playlists";
        private const string kMyTidalTab = "tab_my_tidal";
        private const string kAlbumsTab = "tab_albums";
        private const string kArtistsTab = "tab_artists";
        private const string kClassicalTab = "tab_classical";
        private const string kAllTracksTab = "tab_all_tracks";
        private const string kiTunesAlbumsTab = "tab_albums";
        private const string kBooksTab = "tab_books";
        private const string kPodcastsTab = "tab_podcasts";
        private const string kCategoriesTab = "tab_categories";

        private ITag iTag;
        private string iTitle;
        /// <summary>
        /// Starts false; BehaviorSubject replays its latest value, so a late subscriber still
        /// learns whether the tab has finished loading.
        /// </summary>
        private BehaviorSubject<bool> iTabLoaded;
        private bool disposed = false;

        public MyMusicListViewModel(IModel aModel) : base(aModel)
        {
            iTabLoaded = new BehaviorSubject<bool>(false);
        }

        public int Count
        {
            get
            {
                // Reports zero until a snapshot arrives.
                if(Snapshot != null)
                {
                    return Snapshot.Count;
                }

                return 0;
            }
        }

        public virtual string Title
        {
            get
            {
                // An explicit title from the navigation parameters wins; tabs built without one
                // fall back to the tag lookup.
                if(!string.IsNullOrEmpty(iTitle))
                {
                    return iTitle;
                }

                return DoLegacyTranslation();
            }
        }

        public string MediaEndpointId
        {
            get
            {
                return iMediaEndpointId;
            }
        }

        public ITag Tag
        {
            get
            {
                return iTag;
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
            // Assigned before the base call, so iTag and iTitle are already set for whatever base
            // initialisation starts; CreateSessionController reads iTag.
            iTag = iModel.TagManager[Parameters.TagId];
            iTitle = Parameters.Title;

            base.OnInitialised();
        }

        protected override Kazoo.Core.Controllers.SessionController CreateSessionController(IUpdateableSessionModel<IMediaDatum> aUpdatableSessionModel, IProxyMediaEndpoint aMediaEndpoint)
        {
            // The session is scoped to this tab's tag and asks for results in the single current
            // UI language; errors go to SessionError.
            return new Kazoo.Core.Controllers.SessionListController(iId, aUpdatableSessionModel, aMediaEndpoint, iTag, new string[] { Mvx.Resolve<ILocalisedTextProvider>().Language }, SessionError);
        }

        protected override void UpdateSnapshot(VirtualSnapshot<IMediaDatum> aSnapshot, IEnumerable<uint> aAlphaMap)
        {
            // The base handles the new snapshot before the Count change is raised and TabLoaded is
            // pushed.
            base.UpdateSnapshot(aSnapshot, aAlphaMap);
            RaisePropertyChanged(() => Count);

            // Pushes true once loading has finished and false while it continues; repeated updates
            // can push the same value again.
            iTabLoaded.OnNext(!Loading);
        }

        public bool TabSelected
        {
            get
            {
                return Parameters.Selected;
            }

            set
            {
                // Writes through to the parameters object, so the selection stays with the tab's
                // navigation state.
                Parameters.Selected = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The subject is disposed only once, after base disposal.
            if(disposing && !disposed)
            {
                disposed = true;
                iTabLoaded.Dispose();
            }
        }

        public override bool IsRoot
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Maps the tab's tag to a localisation key and an English fallback; for example, the
        /// Composer tag gives ("tab_classical", "Classical"). A tag not listed passes an empty key
        /// and an empty fallback to the text provider.
        /// </summary>
        private string DoLegacyTranslation()
        {
            Tuple<string, string> tab = Tuple.Create(string.Empty, string.Empty);
            if (iTag.Id == iModel.TagManager.Audio.Genre.Id)
            {
                tab = Tuple.Create(kGenresTab, "Genres");
            }
            else if (iTag.Id == iModel.TagManager.Audio.Album.Id)
            {
                tab = Tuple.Create(kAlbumsTab, "Albums");
            }
            else if (iTag.Id == iModel.TagManager.Audio.Artist.Id)
            {
                tab = Tuple.Create(kArtistsTab, "Artists");
            }
            else if(iTag.Id == iModel.TagManager.Audio.Composer.Id)
            {
                tab = Tuple.Create(kClassicalTab, "Classical");
            }
            else if (iTag.Id == iModel.TagManager.Audio.Playlist.Id)
            {
                tab = Tuple.Create(kPlaylistsTab, "Playlists");
            }
            else if (iTag.Id == iModel.TagManager.Audio.Tracks.Id)
            {
                tab = Tuple.Create(kAllTracksTab, "Tracks");
            }
            else if (iTag.Id == iModel.TagManager.Audio.Book.Id)
            {
                tab = Tuple.Create(kBooksTab, "Books");
            }
            else if (iTag.Id == iModel.TagManager.Audio.Podcast.Id)
            {
                tab = Tuple.Create(kPodcastsTab, "Podcasts");
            }

            return Mvx.Resolve<ILocalisedTextProvider>().Text(tab.Item1, tab.Item2);
        }
    }
}
