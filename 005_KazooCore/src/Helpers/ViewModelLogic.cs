/*
 * Sorts view-model Types into the roles that navigation and view state work with: tab, modal,
 * footer, search child, browsable tile root, and single-purpose screens such as busy, error or
 * login. Every predicate returns false for a null type, so callers may pass null without checking
 * first. Some tests use exact equality, so subclasses do not match. Others use IsAssignableFrom,
 * so derived types and interface implementers do match. The composite checks are built from the
 * single ones, and ViewStateLogic wraps these predicates for view state entries.
 */
using System;

using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core.Helpers
{
    public static class ViewModelLogic
    {
        /// <summary>
        /// Any ITabViewModel implementer counts as a tab except MyPlaylistsListViewModel itself.
        /// The exclusion is an exact comparison, so a subclass of it that implements ITabViewModel
        /// still passes.
        /// </summary>
        public static bool IsTabViewModel(this Type aVmType)
        {
            return aVmType != null && typeof(ITabViewModel).IsAssignableFrom(aVmType) && aVmType != typeof(MyPlaylistsListViewModel);
        }

        /// <summary>
        /// Mixes exact matches with IsSearchTabsViewModel. That check also accepts types derived
        /// from MyMusicSearchTabbedViewModel.
        /// </summary>
        public static bool IsDirectSearchChild(this Type aVmType)
        {
            return aVmType != null && (aVmType == typeof(NoSearchViewModel)
                || aVmType == typeof(NoSearchResultsViewModel)
                || IsSearchTabsViewModel(aVmType)
                || aVmType == typeof(MyMusicSearchViewModel)
                || aVmType == typeof(SearchUnavailableViewModel));
        }

        public static bool IsModalViewModel(this Type aVmType)
        {
            return aVmType != null && typeof(IModalViewModel).IsAssignableFrom(aVmType);
        }

        /// <summary>
        /// Every test here uses IsAssignableFrom, so derived view models and any
        /// IMediaEndpointViewModel implementer count as tile roots. MyPlaylistsListViewModel is a
        /// root here even though IsTabViewModel excludes it.
        /// </summary>
        public static bool IsBrowsableTileRootType(this Type aVmType)
        {
            return aVmType != null && (typeof(QobuzViewModel).IsAssignableFrom(aVmType)
                || typeof(TidalViewModel).IsAssignableFrom(aVmType)
                || typeof(CalmRadioViewModel).IsAssignableFrom(aVmType)
                || typeof(MyPlaylistsListViewModel).IsAssignableFrom(aVmType)
                || typeof(RadioViewModel).IsAssignableFrom(aVmType)
                || typeof(InputsViewModel).IsAssignableFrom(aVmType)
                || typeof(IMediaEndpointViewModel).IsAssignableFrom(aVmType)
                || typeof(MyMusicTabbedViewModel).IsAssignableFrom(aVmType)
                || typeof(Pins.ViewModels.PinsViewModel).IsAssignableFrom(aVmType));
        }

        /// <summary>
        /// Exact type matches only: a subclass of any of these five footer or fullscreen view
        /// models returns false.
        /// </summary>
        public static bool IsFooterViewModel(this Type aVmType)
        {
            return aVmType != null && (aVmType == typeof(NowPlayingFooterViewModel)
                || aVmType == typeof(TransportControlsFooterViewModel)
                || aVmType == typeof(VolumeControlFooterViewModel)
                || aVmType == typeof(TransportControlsFullscreenViewModel)
                || aVmType == typeof(VolumeControlFullscreenViewModel));
        }

        /// <summary>
        /// Exact equality is used here. The entry version in ViewStateLogic uses IsAssignableFrom
        /// instead, so the two can disagree for a subclass.
        /// </summary>
        public static bool IsBusyViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(BusyViewModel);
        }

        public static bool IsNoTileSelectedViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(NoTileSelectedViewModel);
        }

        public static bool IsErrorViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(ErrorViewModel);
        }

        public static bool IsLoginViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(LoginViewModel);
        }

        public static bool IsUnsupportedViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(UnsupportedViewModel);
        }

        public static bool IsDisabledViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(DisabledViewModel);
        }

        public static bool IsSearchViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(SearchViewModel);
        }

        public static bool IsSettingsViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(SettingsTabbedViewModel);
        }

        public static bool IsSearchTabsViewModel(this Type aVmType)
        {
            return aVmType != null && typeof(MyMusicSearchTabbedViewModel).IsAssignableFrom(aVmType);
        }

        public static bool IsTabsHostViewModel(this Type aVmType)
        {
            return aVmType != null && typeof(ITabbedViewModel).IsAssignableFrom(aVmType);
        }

        public static bool IsKazooViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(KazooViewModel);
        }
        
        public static bool IsPlaylistsRoot(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(MyPlaylistsListViewModel);
        }

        public static bool IsSearchResultTab(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(MyMusicSearchViewModel);
        }

        public static bool IsMediaEndpointViewModel(this Type aVmType)
        {
            return aVmType != null && typeof(IMediaEndpointViewModel).IsAssignableFrom(aVmType);
        }

        public static bool IsBlankViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(BlankViewModel);
        }

        public static bool IsInfoViewModel(this Type aVmType)
        {
            return aVmType != null && (aVmType == typeof(ContainerInformationViewModel)
                || aVmType == typeof(TrackInformationViewModel));
        }

        public static bool IsEditPlaylistViewModel(this Type aVmType)
        {
            return aVmType != null && aVmType == typeof(Playlists.EditPlaylistViewModel);
        }

        /// <summary>
        /// No null check is needed here. Each delegated test returns false for null, so a null type
        /// yields false.
        /// </summary>
        public static bool IsNonBrowsableRootView(this Type aVmType)
        {
            return (IsBusyViewModel(aVmType)
                || IsNoTileSelectedViewModel(aVmType)
                || IsErrorViewModel(aVmType)
                || IsLoginViewModel(aVmType)
                || IsUnsupportedViewModel(aVmType)
                || IsDisabledViewModel(aVmType));
        }
    }
}
