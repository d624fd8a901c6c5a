/*
 * Builds the result tabs for a search within one tile's media endpoint. Initialisation follows the
 * tile's current search profile and loads tabs once, the first time a profile reports Available;
 * OnCreateTabs then makes one search tab per profile tab. A search-changed notification marks this
 * view as stale: from then on no tabs are created, and OnLoadCompleted neither shows the
 * no-results view nor clears the searching flag. Only loaded tabs that are not empty are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MyMusicSearchTabbedViewModel : TabbedViewModelBase<MediaEndpointSearchTabbedNavigationParameters>
    {
        /// <summary>
        /// The latest profile from the tile; OnCreateTabs reads it.
        /// </summary>
        private ISearchProfile iCurrentSearchProfile;
        private IDisposable iTileSearchProfileSubscription;
        private IDisposable iWhenSearchChangesSubscription;
        /// <summary>
        /// Guards LoadTabs so it runs for the first available profile only.
        /// </summary>
        private bool iLoaded;
        /// <summary>
        /// Set when any search change is seen and never cleared.
        /// </summary>
        private bool iSearcHasChanged;
        private bool disposed = false;

        public MyMusicSearchTabbedViewModel(IModel aModel)
            : base(aModel) {}

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // Drops an earlier tile subscription, so a repeated initialisation does not leave two
            // running.
            if(iTileSearchProfileSubscription != null)
            {
                iTileSearchProfileSubscription.Dispose();
            }

            // SingleOrDefault yields null when no enabled tile has the id and throws if several
            // do; OfType passes on only non-null browsable tiles, and Switch keeps only the newest
            // tile's profile stream.
            iTileSearchProfileSubscription = iModel.Tiles.EnabledTiles.ToObservable()
                .Select(tiles => tiles.SingleOrDefault(t => t.Id == Parameters.TileId))
                .OfType<IBrowsableTile>()
                .Select(tile => tile != null ? tile.SearchProfile.ToObservable() : Observable.Empty<ISearchProfile>())
                .Switch()
                .Subscribe(p =>
                    {
                        iCurrentSearchProfile = p;

                        // Later profiles still replace iCurrentSearchProfile but do not reload the
                        // tabs.
                        if(!iLoaded && p.Available)
                        {
                            iLoaded = true;
                            LoadTabs();
                        }
                    });

            iWhenSearchChangesSubscription = iModel.Search.WhenSearchChanges.Subscribe(_ =>
                {
                    iSearcHasChanged = true;
                });
        }

        protected override void OnLoadCompleted()
        {
            base.OnLoadCompleted();
            
            // After a search change these tabs were built for the previous search, so neither the
            // no-results page nor the searching flag is touched.
            if(!iSearcHasChanged)
            {
                // An empty tab set opens NoSearchResultsViewModel.
                if(!Tabs.Any())
                {
                    ShowViewModel<NoSearchResultsViewModel, NavigationParameters>(new NavigationParameters());
                }

                iModel.Search.SetSearching(false);
            }
        }

        public override bool IsRoot
        {
            get 
            { 
                return false; 
            }
        }

        protected override IEnumerable<ITabViewModel> OnCreateTabs()
        {
            IEnumerable<MediaEndpointSearchTabbedNavigationParameters> parameters = Enumerable.Empty<MediaEndpointSearchTabbedNavigationParameters>();

            // Tabs are built only for an available profile and an unchanged search; otherwise the
            // result is empty.
            if(iCurrentSearchProfile != null && iCurrentSearchProfile.Available && !iSearcHasChanged)
            {
                // Each tab id joins the parent id and the tag id, so parent "s" with tag id 12
                // gives "s.12"; the search text, endpoint and tile carry over from this view.
                parameters = iCurrentSearchProfile.Tabs.Select(t => new MediaEndpointSearchTabbedNavigationParameters
                    {
                        Id = string.Format("{0}.{1}", Parameters.Id, t.Tag.Id),
                        ParentId = Parameters.Id,
                        Search = Parameters.Search,
                        MediaEndpointId = Parameters.MediaEndpointId,
                        MediaEndpointType = Parameters.MediaEndpointType,
                        PresentationHintSimpleView = t.PresentationHintSimpleView,
                        TagId = t.Tag.Id,
                        TileId = Parameters.TileId,
                        Title = t.Title
                    });
            }

            // Select is lazy, so each enumeration of the result creates fresh tab view models.
            return parameters.Select(CreateTabViewModel);
        }

        /// <summary>
        /// Overridable factory that creates a single search tab.
        /// </summary>
        protected virtual ISearchTabViewModel CreateTabViewModel(MediaEndpointSearchTabbedNavigationParameters aParameters)
        {
            return new Kazoo.Core.MyMusicSearchViewModel(iModel)
            {
                Parameters = aParameters
            };
        }

        public override bool ShouldShowLoadedTab(ITabViewModel aTab)
        {
            // A loaded tab is shown only when it has results.
            return !((aTab as ISearchTabViewModel) as IMediaEndpointTabViewModel).IsEmpty;
        }

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first; both subscriptions are released only once.
            base.Dispose(disposing);
            if(disposing && !disposed)
            {
                disposed = true;

                if(iTileSearchProfileSubscription != null)
                {
                    iTileSearchProfileSubscription.Dispose();
                    iTileSearchProfileSubscription = null;
                }

                if (iWhenSearchChangesSubscription != null)
                {
                    iWhenSearchChangesSubscription.Dispose();
                    iWhenSearchChangesSubscription = null;
                }
            }
        }
    }
}
