/*
 * Builds a root tabbed view whose tabs come from the "calmradio" streaming service. Initialisation
 * runs the base setup first and then loads the tabs. Tab creation asks the service for tab
 * parameters in the current UI language, tags each one with this service and an id derived from
 * the parent, and wraps each in a list view model that shares this model.
 */
using System.Collections.Generic;
using System.Linq;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Plugins.Messenger;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class CalmRadioViewModel : TabbedViewModelBase<NavigationParameters>
    {
        public CalmRadioViewModel(IModel aModel) : base(aModel)
        {

        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            LoadTabs();
        }

        protected override IEnumerable<ITabViewModel> OnCreateTabs()
        {
            // A one-element array, so tabs are requested only for the language currently reported
            // by the localised text provider.
            var languages = new[] { Mvx.Resolve<ILocalisedTextProvider>().Language };
            var calmRadioTabs = GetTabsFromStreamingService<MediaEndpointTabbedNavigationParameters>("calmradio", languages, (title, tagid) => new MediaEndpointTabbedNavigationParameters { Title = title, TagId = tagid });
            Do.Assert(calmRadioTabs != null, "CalmRadio failed to provide Kazoo with tabs");

            foreach (var tab in calmRadioTabs)
            {
                tab.MediaEndpointType = MediaEndpointType.CalmRadio;
                tab.MediaEndpointId = "calmradio";
                // Child ids are the parent id and the tag id joined by a dot, e.g. parent "radio"
                // with tag "7" gives "radio.7".
                tab.Id = string.Format("{0}.{1}", Parameters.Id, tab.TagId);
                tab.ParentId = Parameters.Id;
            }

            // Select is deferred, so each enumeration of the result creates new list view models.
            return calmRadioTabs.Select(p => new MyMusicListViewModel(iModel) { Parameters = p });
        }

        public override bool IsRoot { get { return true; } }
    }
}
