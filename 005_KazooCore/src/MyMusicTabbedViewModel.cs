/*
 * Builds the tabs of an endpoint's music view, one MyMusicListViewModel per tag, and loads them as
 * soon as initialisation finishes. Tab definitions come from the endpoint's own tab content when
 * it is present and parses to a list; otherwise a fixed set is chosen by endpoint type. Every
 * definition is then stamped with the endpoint id and type, this view's id as parent, and a tab id
 * built from that id and the tag id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using CyreTro.Os.App;
using Task = System.Threading.Tasks.Task;

namespace Kazoo.Core
{
    public class MyMusicTabbedViewModel : TabbedViewModelBase<MediaEndpointNavigationParameters>
    {
        #region Constants
        private const string kAlbumsTab = "tab_albums";
        private const string kArtistsTab = "tab_artists";
        private const string kGenresTab = "tab_genres";
        private const string kClassicalTab = "tab_classical";
        private const string kPlaylistsTab = "tab_playlists";
        private const string kAllTracksTab = "tab_all_tracks";
        private const string kiTunesAlbumsTab = "tab_albums";
        private const string kBooksTab = "tab_books";
        private const string kPodcastsTab = "tab_podcasts";
        #endregion Constants

        public MyMusicTabbedViewModel(IModel aModel): base(aModel)
        {
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();
            // Tabs load right after base initialisation, without waiting for external data.
            LoadTabs();
        }

        protected override IEnumerable<ITabViewModel> OnCreateTabs()
        {
            List<Kazoo.Core.Models.MediaEndpointTabbedNavigationParameters> navigationParams = null;

            // Endpoint-supplied tabs need non-empty TabContent; each parsed entry takes its title
            // and tag id from the endpoint.
            if(Parameters.TabContent != null && Parameters.TabContent.Count() > 0)
            {
                navigationParams = ParseTabParamsFromEndpoint<MediaEndpointTabbedNavigationParameters>(Parameters.TabContent, (title, tagid) =>
                        {
                            return new MediaEndpointTabbedNavigationParameters()
                            {
                                Title = title,
                                TagId = tagid
                            };
                        });
            }

            // A null parse result, or no tab content at all, falls back to the fixed tabs for the
            // endpoint type.
            if(navigationParams == null)
            {
                navigationParams = GenerateLegacyParams();
            }

            foreach(MediaEndpointTabbedNavigationParameters p in navigationParams)
            {
                p.MediaEndpointId = Parameters.MediaEndpointId;
                // For example, a view id "mm" with tag id 4 gives "mm.4".
                p.Id = string.Format("{0}.{1}", Parameters.Id, p.TagId);
                p.ParentId = Parameters.Id;
                p.MediaEndpointType = Parameters.MediaEndpointType;
            }

            // The parameters are filled in before this lazy Select runs, so each enumeration
            // creates new list view models over the same parameters.
            return navigationParams.Select(p =>
                {
                    return new Kazoo.Core.MyMusicListViewModel(iModel)
                    {
                        Parameters = p
                    };
                });
        }

        public override bool IsRoot
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Legacy tabs carry only a tag id; with no Title set, MyMusicListViewModel names them
        /// through its tag lookup, so Composer shows the localised Classical label.
        /// </summary>
        private List<MediaEndpointTabbedNavigationParameters> GenerateLegacyParams()
        {
            List<MediaEndpointTabbedNavigationParameters> navigationParams = null;

            ILocalisedTextProvider textProvider = Mvx.Resolve<ILocalisedTextProvider>();

            switch (Parameters.MediaEndpointType)
            {
                // iTunes endpoints get eight tabs, in this order.
                case Kazoo.Core.Models.MediaEndpointType.Itunes:
                    navigationParams = new List<MediaEndpointTabbedNavigationParameters>
                        {
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Album.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Artist.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Genre.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Composer.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Playlist.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Tracks.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Book.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Podcast.Id }
                        };
                    break;
                // KazooServer and UPnP share the first four: album, artist, genre and composer.
                case Kazoo.Core.Models.MediaEndpointType.KazooServer:
                case Kazoo.Core.Models.MediaEndpointType.UPnP:
                    navigationParams = new List<MediaEndpointTabbedNavigationParameters>
                        {
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Album.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Artist.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Genre.Id },
                            new MediaEndpointTabbedNavigationParameters { TagId = iModel.TagManager.Audio.Composer.Id }
                        };
                    break;
                default:
                    // Any other endpoint type fails the assertion and leaves the result null.
                    Do.Assert(false);
                    break;
            }

            return navigationParams;
        }
    }
}
