/*
 * Root tabbed view model that, once initialised, asks the streaming service for its tabs in the
 * current UI language. It stamps each tab with the Tidal endpoint and hierarchical ids, then wraps
 * each one in a MyMusicListViewModel.
 */
namespace Kazoo.Core
{
    using System.Collections.Generic;
    using System.Linq;

    using MvvmCross.Core.ViewModels;
    using MvvmCross.Platform;

    using CyreTro.Os.App;

    using Kazoo.Core.ViewModels.Types;
    using Kazoo.Core.Models;

    public class TidalViewModel : TabbedViewModelBase<NavigationParameters>
    {
        public TidalViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // Tabs load only after the base initialisation has finished.
            this.LoadTabs();
        }

        protected override IEnumerable<ITabViewModel> OnCreateTabs()
        {
            // Only the current UI language is requested.
            var language = new[]
            {
                Mvx.Resolve<ILocalisedTextProvider>().Language
            };

            var tabs = this.GetTabsFromStreamingService("tidal", language, (title, tagId) =>
                new MediaEndpointTabbedNavigationParameters { Title = title, TagId = tagId });

            Do.Assert(tabs != null, "Tidal failed to provide Kazoo with tabs");

            foreach (var tab in tabs)
            {
                tab.MediaEndpointType = MediaEndpointType.Tidal;
                tab.MediaEndpointId = "tidal";
                // Tab ids are the parent id joined to the tag with a dot; parent "root" with tag
                // "42" gives "root.42".
                tab.Id = $"{Parameters.Id}.{tab.TagId}";
                tab.ParentId = Parameters.Id;
            }

            // create child view mdoels for each of the tabs
            return tabs.Select(p => new MyMusicListViewModel(this.iModel) { Parameters = p });
        }

        public override bool IsRoot => true;
    }
}
