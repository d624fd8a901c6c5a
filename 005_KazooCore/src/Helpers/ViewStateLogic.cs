/*
 * Answers layout and navigation questions about ViewStateEntry objects, such as whether an entry
 * belongs in the left or right split pane, is kept in its parent's state, or can hold several
 * children. Most checks turn the entry's ViewModelType value into a Type through GetVMType and
 * defer to the Type predicates in ViewModelLogic. The split-pane checks also read the entry's
 * parameter metadata and query the TagManager of the IModel resolved from the MvvmCross container.
 * A null entry yields false throughout, except in GetVMType, which needs a non-null entry.
 */
using System;
using System.Linq;

using Kazoo.Core.Models;
using CyreTro.Os.App;

namespace Kazoo.Core.Helpers
{
    public static class ViewStateLogic
    {
        /// <summary>
        /// Runs once before the class is first used, so GetVMType always has a mapping; all entries
        /// share this single instance.
        /// </summary>
        static ViewStateLogic()
        {
            ViewModelTypeMapping = new ViewModelTypeMapping();
        }

        private static IViewModelTypeMapping ViewModelTypeMapping { get; set; }

        public static bool IsSplitPaneView(this ViewStateEntry aEntry)
        {
            return IsSplitPaneLeftView(aEntry) || IsSplitPaneRightView(aEntry);
        }

        /// <summary>
        /// True for any tab entry, or for a media endpoint entry whose parameter metadata the
        /// TagManager reports as expandable. Because &amp;&amp; short-circuits, IModel is resolved
        /// only for media endpoint entries.
        /// </summary>
        public static bool IsSplitPaneLeftView(this ViewStateEntry aEntry)
        {
            if (aEntry != null)
            {
                IMediaDatum parameterMetadata = aEntry.Parameters.ExtractParameterMetadata();
                return (IsMediaEndpointViewModel(aEntry) && MvvmCross.Platform.Mvx.Resolve<IModel>().TagManager.IsExpandable(parameterMetadata))
                    || IsTabViewModel(aEntry);
            }
            return false;
        }

        public static bool IsSplitPaneRightView(this ViewStateEntry aEntry)
        {
            if (aEntry != null)
            {
                IMediaDatum parameterMetadata = aEntry.Parameters.ExtractParameterMetadata();

                var mep = aEntry.Parameters as IMediaEndpointNavigationParameters;
                // The endpoint id "tunein" blocks only the tracks-tab clause below. Such an entry
                // can still qualify through the blank, edit-playlist or metadata clauses.
                bool noDetailsForEndpoint = (mep != null && mep.MediaEndpointId == "tunein");

                // The metadata clause needs a Type sequence of exactly two elements on a non-info
                // entry. For example, two elements on a TrackInformationViewModel entry fail it,
                // and three elements fail it on any entry.
                return IsBlankViewModel(aEntry)
                    || IsEditPlaylistViewModel(aEntry)
                    || (parameterMetadata != null
                    && parameterMetadata.Type != null
                    && parameterMetadata.Type.Count() == 2 // track
                    && !IsInfoViewModel(aEntry))
                    || (!noDetailsForEndpoint && MvvmCross.Platform.Mvx.Resolve<IModel>().TagManager.IsTracksTab(parameterMetadata));
            }
            return false;
        }

        public static bool IsDirectSearchChild(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsDirectSearchChild();
        }

        /// <summary>
        /// Takes the root entry and looks only at its active child; a root with no active child
        /// gives false.
        /// </summary>
        public static bool IsSearchVisible(this ViewStateEntry aRootEntry)
        {
            return aRootEntry != null && aRootEntry.ActiveChild != null && aRootEntry.ActiveChild.IsSearchViewModel();
        }

        public static bool IsModalViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsModalViewModel();
        }

        /// <summary>
        /// True for media endpoints, tab entries, the Kazoo view model itself, and browsable tile
        /// roots, which require a Kazoo parent. A null child yields false because every check is
        /// null-safe.
        /// </summary>
        public static bool ShouldPersistViewStateInParent(this ViewStateEntry aChild)
        {
            return (IsMediaEndpointViewModel(aChild) || IsBrowsableTileRoot(aChild) || IsTabViewModel(aChild) || IsKazooViewModel(aChild));
        }

        public static bool IsMediaEndpointViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsMediaEndpointViewModel();
        }

        public static bool IsBrowsableRoot(this ViewStateEntry aEntry)
        {
            return IsSearchViewModel(aEntry) || IsBrowsableTileRoot(aEntry);
        }

        public static bool IsNonBrowsableRootView(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsNonBrowsableRootView();
        }

        /// <summary>
        /// Uses IsAssignableFrom, unlike the exact-match Type version. An entry for a BusyViewModel
        /// subclass therefore passes here but not in IsNonBrowsableRootView.
        /// </summary>
        public static bool IsBusyViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && typeof(BusyViewModel).IsAssignableFrom(aEntry.GetVMType());
        }

        public static bool IsNoTileSelectedViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && typeof(NoTileSelectedViewModel).IsAssignableFrom(aEntry.GetVMType());
        }

        public static bool IsSearchViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsSearchViewModel();
        }

        public static bool IsSettingsViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsSettingsViewModel();
        }

        public static bool IsSearchTabsViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsSearchTabsViewModel();
        }

        public static bool IsTabsHostViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsTabsHostViewModel();
        }

        public static bool IsTabViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsTabViewModel();
        }

        public static bool IsSearchResultTab(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsSearchResultTab();
        }
        
        public static bool IsKazooViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsKazooViewModel();
        }

        public static bool IsPlaylistsRoot(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsPlaylistsRoot();
        }

        /// <summary>
        /// IsKazooViewModel is an extension method, so a null Parent returns false instead of
        /// throwing. Only direct children of the Kazoo view model can be tile roots.
        /// </summary>
        public static bool IsBrowsableTileRoot(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.Parent.IsKazooViewModel() && aEntry.GetVMType().IsBrowsableTileRootType();
        }

        public static bool IsBlankViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsBlankViewModel();
        }

        public static bool IsInfoViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsInfoViewModel();
        }

        public static bool IsEditPlaylistViewModel(this ViewStateEntry aEntry)
        {
            return aEntry != null && aEntry.GetVMType().IsEditPlaylistViewModel();
        }

        public static bool SupportsMultipleChildren(this ViewStateEntry aEntry)
        {
            return aEntry != null && (aEntry.IsKazooViewModel() || aEntry.IsTabsHostViewModel());
        }

        /// <summary>
        /// Dereferences aEntry without a check, so callers test for null first, as the callers in
        /// this class do.
        /// </summary>
        public static Type GetVMType(this ViewStateEntry aEntry)
        {
            return ViewModelTypeMapping.GetType(aEntry.ViewModelType);
        }
    }
}
