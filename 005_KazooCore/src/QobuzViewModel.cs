/*
 * Builds the Qobuz root screen as tabs. On initialisation it loads the tabs, asking the streaming
 * service named "qobuz" for tab titles and tag ids in the current localised language. Each tab is
 * stamped with Qobuz endpoint details and ids and is wrapped in a music list view model.
 */
using System.Collections.Generic;
using System.Linq;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class QobuzViewModel : TabbedViewModelBase<NavigationParameters>
    {
        public QobuzViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            LoadTabs();
        }

        protected override IEnumerable<ITabViewModel> OnCreateTabs()
        {
            var localisedLanguages = new[] { Mvx.Resolve<ILocalisedTextProvider>().Language };
            var mediaEndpointParameters = GetTabsFromStreamingService("qobuz", localisedLanguages, (title, tagid) => new MediaEndpointTabbedNavigationParameters {
                Title = title,
                TagId = tagid
            });

            Do.Assert(mediaEndpointParameters != null, "Qobuz failed to provide Kazoo with tabs");

            foreach (var parameter in mediaEndpointParameters)
            {
                parameter.MediaEndpointType = MediaEndpointType.Qobuz;
                parameter.MediaEndpointId = "qobuz";

                // Tab ids nest under this view's id, so a parent id of root with tag id 7 gives
                // root.7, with ParentId root.
                parameter.Id = string.Format("{0}.{1}", Parameters.Id, parameter.TagId);
                parameter.ParentId = Parameters.Id;
            }

            // Select is deferred, so the list view models are built when the result is enumerated,
            // each with the shared model and its own parameters.
            return mediaEndpointParameters.Select(p => new MyMusicListViewModel(iModel) { Parameters = p });
        }

        public override bool IsRoot
        {
            get { return true; }
        }
    }
}
