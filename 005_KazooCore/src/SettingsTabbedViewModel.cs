/*
 * Builds the settings screen as a modal, non-root tabbed view model. Once base initialisation
 * finishes it loads its tabs. OnCreateTabs pairs each tab label with a new tab view model sharing
 * the same model, and appends an extra tab when a feature toggle is on. It then gives every tab an
 * id made from this screen's id and its label, plus a parent id pointing back here. It returns the
 * view models in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Platform;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class SettingsTabbedViewModel : TabbedViewModelBase<NavigationParameters>, IModalViewModel
    {
        public SettingsTabbedViewModel(IModel aModel) : base(aModel)
        {
        }

        protected override void OnInitialised()
        {
            // Tabs are loaded only after base initialisation has run.
            base.OnInitialised();

            LoadTabs();
        }

        public override bool IsRoot => false;

        protected override IEnumerable<ITabViewModel> OnCreateTabs()
        {
            // Item1 is the label used as the id suffix, and the same constant is also used as the
            // tab's title.
            var tabs = new List<Tuple<string, ISettingsTabViewModel>>() {
                new Tuple<string, ISettingsTabViewModel>(kTabAppId, new SettingsAppTabViewModel(iModel) {
                    Parameters = new TabbedNavigationParameters {
                        Title = kTabAppId
                    }
                }),
                new Tuple<string, ISettingsTabViewModel>(kTabMediaServersId, new SettingsMediaEndpointsTabViewModel(iModel) {
                    Parameters = new TabbedNavigationParameters {
                        Title = kTabMediaServersId
                    }
                }),
                new Tuple<string, ISettingsTabViewModel>(kTabUpdatesId, new Configuration.DeviceUpdates.ViewModels.DeviceUpdateViewModel(iModel) {
                    Parameters = new TabbedNavigationParameters {
                        Title = kTabUpdatesId
                    }
                }),
                new Tuple<string, ISettingsTabViewModel>(kTabPrivacyId, new SettingsPrivacyTabViewModel(iModel) {
                    Parameters = new TabbedNavigationParameters {
                        Title = kTabPrivacyId
                    }
                })
            };

            // The toggle set is resolved from the MvvmCross IoC container, and the extra tab is
            // only ever appended after the four fixed tabs.
            if (Mvx.Resolve<FeatureToggles>().LinnLabs)
            {
                tabs.Add(new Tuple<string, ISettingsTabViewModel>(kTabLinnLabsId, new SettingsLinnLabsTabViewModel(iModel)
                {
                    Parameters = new TabbedNavigationParameters
                    {
                        Title = kTabLinnLabsId
                    }
                }));
            }

            foreach (var tup in tabs)
            {
                // The cast throws InvalidCastException if a tab view model does not also implement
                // INavigableViewModel.
                var tab = (INavigableViewModel)tup.Item2;

                // For example, if this screen's id is "X", the privacy tab gets "X.Privacy" and
                // parent id "X".
                tab.Parameters.Id = $"{Parameters.Id}.{tup.Item1}";
                tab.Parameters.ParentId = Parameters.Id;
            }

            // The labels are dropped here because they were only needed to build ids.
            return tabs.Select(tup => tup.Item2).ToList();
        }


        #region Constants

        public const string Id = "__Settings__";

        /// <summary>
        /// Each label serves as both the tab title and the id suffix, so renaming one changes that
        /// tab's id.
        /// </summary>
        const string kTabAppId = "App Settings";
        const string kTabMediaServersId = "Media Servers";
        const string kTabPrivacyId = "Privacy";
        const string kTabLinnLabsId = "Services";
        const string kTabUpdatesId = "Firmware Updates";

        #endregion Constants
    }
}
