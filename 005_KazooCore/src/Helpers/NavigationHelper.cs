/*
 * Moves navigation parameters between view models by serializing them into one string entry of an
 * MvvmCross view-model request and reading them back, and classifies requests for navigation.
 * Creation stores the JSON under the key aSerializedNavigationParameters, and extraction reads the
 * same key. The target type for extraction comes either from the view model's Parameters property
 * or from the caller's type argument. Deserialization failures are logged through the resolved
 * IModel and become null or default. GetTabViewType maps a tab view model to a view by its tag and
 * endpoint type. ShouldAddToBackstack combines several type checks to decide whether a request is
 * kept for back navigation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core.Helpers
{
    public static class NavigationHelper
    {
        /// <summary>
        /// Returns null when CanDeserializeParameters rejects the request or the entry is missing.
        /// Otherwise the JSON is read as the type chosen by GetParametersType.
        /// </summary>
        public static INavigationParameters ExtractNavigationParameters(MvxViewModelRequest aRequest)
        {
            if (!CanDeserializeParameters(aRequest))
            {
                return null;
            }

            string parametersJson;
            if (!aRequest.ParameterValues.TryGetValue("aSerializedNavigationParameters", out parametersJson))
            {
                return null;
            }

            try
            {
                // Any exception from deserialization is caught below, logged with the raw JSON and
                // reported as null rather than rethrown.
                return NavigationParameterSerialization.Deserialize(GetParametersType(aRequest.ViewModelType), parametersJson);
            }
            catch (System.Exception exn)
            {
                var model = Mvx.Resolve<IModel>();
                model?.Log.Write($"Error in NavigationController.ExtractNavigationParameters: {exn.Message}, {parametersJson} ");
                return null;
            }
        }

        /// <summary>
        /// Unlike the untyped overload, this does not check the view model type and trusts the
        /// caller's T. A missing entry, a failed deserialization or a failed cast gives default(T),
        /// which is null for reference types.
        /// </summary>
        public static T ExtractNavigationParameters<T>(MvxViewModelRequest aRequest) where T : INavigationParameters
        {
            string parametersJson;
            if (!aRequest.ParameterValues.TryGetValue("aSerializedNavigationParameters", out parametersJson))
            {
                return default(T);
            }

            T parameters;
            try
            {
                parameters = (T) NavigationParameterSerialization.Deserialize(typeof(T), parametersJson);
            }
            catch (System.Exception exn)
            {
                var model = Mvx.Resolve<IModel>();
                model?.Log.Write($"Error in NavigationController.ExtractNavigationParameters: {exn.Message}, {parametersJson} ");
                return default(T);
            }

            return parameters;
        }

        /// <summary>
        /// Uses the declared type of a public property named exactly Parameters whose type
        /// implements INavigationParameters. With no such property, the concrete
        /// NavigationParameters is used.
        /// </summary>
        private static System.Type GetParametersType(System.Type aType)
        {
            System.Type type = aType.GetProperties()
                .Where(p => typeof (INavigationParameters).IsAssignableFrom(p.PropertyType) && p.Name == "Parameters")
                .Select(p => p.PropertyType)
                .FirstOrDefault();

            if (type == null)
            {
                type = typeof (NavigationParameters);
            }

            return type;
        }

        /// <summary>
        /// Only IMediaEndpointNavigationParameters carry a datum: their DatumJson is turned back
        /// into an IMediaDatum by the resolved model's tag manager. Any other parameters give null.
        /// </summary>
        public static IMediaDatum ExtractParameterMetadata(this INavigationParameters aParameters)
        {
            IMediaEndpointNavigationParameters parameters = aParameters as IMediaEndpointNavigationParameters;
            if (parameters != null)
            {
                return Mvx.Resolve<IModel>().TagManager.DeserializeDatum(parameters.DatumJson);
            }
            return null;
        }

        /// <summary>
        /// Writes the serialized parameters under the same key the Extract methods read. aType is
        /// not checked, so a type that fails CanDeserializeParameters later yields null from the
        /// untyped ExtractNavigationParameters.
        /// </summary>
        public static MvxViewModelRequest CreateMvxViewModelRequest(System.Type aType, INavigationParameters aParameters)
        {
            var parameters = new Dictionary<string, string>();

            parameters["aSerializedNavigationParameters"] = NavigationParameterSerialization.Serialize(aParameters);

            return new MvxViewModelRequest()
            {
                ViewModelType = aType,
                ParameterValues = parameters
            };
        }

        /// <summary>
        /// Same as the untyped overload, but restricts T to INavigableViewModel types, the kind
        /// CanDeserializeParameters looks for.
        /// </summary>
        public static MvxViewModelRequest CreateMvxViewModelRequest<T>(INavigationParameters aParameters) where T : INavigableViewModel
        {
            var parameters = new Dictionary<string, string>();

            parameters["aSerializedNavigationParameters"] = NavigationParameterSerialization.Serialize(aParameters);

            return new MvxViewModelRequest()
            {
                ViewModelType = typeof(T),
                ParameterValues = parameters
            };
        }

        /// <summary>
        /// True only when the target type implements an interface assignable to INavigableViewModel
        /// and the parameter dictionary exists and holds the serialized entry. A null request or
        /// type gives false.
        /// </summary>
        public static bool CanDeserializeParameters(MvxViewModelRequest aRequest)
        {
            if (aRequest != null && aRequest.ViewModelType != null)
            {
                return
                    aRequest.ViewModelType.GetInterfaces()
                        .Any(i => typeof (INavigableViewModel).IsAssignableFrom(i)) 
                        && aRequest.ParameterValues != null
                        && aRequest.ParameterValues.ContainsKey("aSerializedNavigationParameters");
            }

            return false;
        }

        /// <summary>
        /// Picks the view model type whose view should host the tab, then asks the view finder for
        /// that view. Search tabs are tested first, then media endpoint tabs. When neither picks a
        /// type, the tab's own runtime type is used.
        /// </summary>
        public static System.Type GetTabViewType(ITabViewModel aTabViewModel, IMvxViewFinder aViewFinder)
        {
            var model = Mvx.Resolve<IModel>();
            System.Type viewModelType = null;
            var searchTabViewModel = aTabViewModel as ISearchTabViewModel;
            if (searchTabViewModel != null)
            {
                // With the simple-view hint, album, album title and playlist tags use
                // MyMusicViewModel, and every other tag uses MyMusicTrackViewModel.
                if (searchTabViewModel.PresentationHintSimpleView)
                {
                    if (searchTabViewModel.Tag == model.TagManager.Audio.AlbumTitle
                        || searchTabViewModel.Tag == model.TagManager.Audio.Album
                        || searchTabViewModel.Tag == model.TagManager.Playlist.Playlist)
                    {
                        viewModelType = typeof(MyMusicViewModel);
                    }
                    else
                    {
                        viewModelType = typeof(MyMusicTrackViewModel);
                    }
                }
                else if (searchTabViewModel.Tag == model.TagManager.Audio.AlbumTitle
                        || searchTabViewModel.Tag == model.TagManager.Audio.Album
                        || searchTabViewModel.Tag == model.TagManager.Playlist.Playlist)
                {
                    viewModelType = typeof(MyMusicViewModel);
                }
                else if (searchTabViewModel.Tag == model.TagManager.Audio.Title
                        || searchTabViewModel.Tag == model.TagManager.Audio.Track
                        || searchTabViewModel.Tag == model.TagManager.Radio.Station
                        || searchTabViewModel.Tag == model.TagManager.Radio.Show
                        || (searchTabViewModel.Tag == model.TagManager.Audio.Artist
                            && ((IMediaEndpointNavigationParameters)searchTabViewModel.Parameters).MediaEndpointType == MediaEndpointType.Configurable))
                {
                    viewModelType = typeof(MyMusicTrackViewModel);
                }
                else
                {
                    // In the artist case above, Parameters is cast to
                    // IMediaEndpointNavigationParameters only once the tag is Artist, because &&
                    // short-circuits.
                    viewModelType = typeof(MyMusicListViewModel);
                }
            }

            var mediaEndpointTabViewModel = aTabViewModel as IMediaEndpointTabViewModel;
            if (viewModelType == null)
            {
                if (mediaEndpointTabViewModel != null)
                {
                    // && binds tighter than ||, so only Browse.New requires a KazooServer
                    // endpoint, while Album, Podcast and Book always map to MyMusicViewModel.
                    // Likewise below, Favourites needs CalmRadio, Rising needs KazooServer, and
                    // Tracks and Playlist need neither.
                    if (mediaEndpointTabViewModel.Tag == model.TagManager.Audio.Album
                        || mediaEndpointTabViewModel.Tag == model.TagManager.Audio.Podcast
                        || mediaEndpointTabViewModel.Tag == model.TagManager.Audio.Book
                        || mediaEndpointTabViewModel.Tag == model.TagManager.Browse.New && ((IMediaEndpointNavigationParameters)mediaEndpointTabViewModel.Parameters).MediaEndpointType == MediaEndpointType.KazooServer)
                    {
                        viewModelType = typeof(MyMusicViewModel);
                    }
                    else if (mediaEndpointTabViewModel.Tag == model.TagManager.Audio.Tracks
                        || mediaEndpointTabViewModel.Tag == model.TagManager.Audio.Playlist
                        || (mediaEndpointTabViewModel.Tag == model.TagManager.Browse.Favourites && ((IMediaEndpointNavigationParameters)mediaEndpointTabViewModel.Parameters).MediaEndpointType == MediaEndpointType.CalmRadio)
                        || (mediaEndpointTabViewModel.Tag == model.TagManager.Browse.Rising) && ((IMediaEndpointNavigationParameters)mediaEndpointTabViewModel.Parameters).MediaEndpointType == MediaEndpointType.KazooServer)
                    {
                        viewModelType = typeof (MyMusicTrackViewModel);
                    }
                    else if (mediaEndpointTabViewModel.Tag != model.TagManager.Playlist.Playlist)
                    {
                        // Playlist.Playlist gets no type here, so it falls through to the tab's
                        // own type below.
                        viewModelType = typeof (MyMusicListViewModel);
                    }
                }
            }
          
            if (viewModelType == null)
            {
                viewModelType = aTabViewModel.GetType();
            }

            return aViewFinder.GetViewType(viewModelType);
        }

        /// <summary>
        /// Like ExtractParameterMetadata but starts from a request, so any request the untyped
        /// ExtractNavigationParameters rejects also gives null.
        /// </summary>
        public static IMediaDatum ExtractRequestMetadata(MvxViewModelRequest aRequest)
        {
            IMediaEndpointNavigationParameters parameters = ExtractNavigationParameters(aRequest) as IMediaEndpointNavigationParameters;
            if (parameters != null)
            {
                return Mvx.Resolve<IModel>().TagManager.DeserializeDatum(parameters.DatumJson);
            }
            return null;
        }

        /// <summary>
        /// Kept only for a type that is not a tab, tabbed container, non-browsable root, direct
        /// search child, browse root or footer. A null request or type gives false.
        /// </summary>
        public static bool ShouldAddToBackstack(this MvxViewModelRequest aRequest)
        {
            return aRequest != null
                && aRequest.ViewModelType != null
                && !typeof(ITabViewModel).IsAssignableFrom(aRequest.ViewModelType)
                && !typeof(ITabbedViewModel).IsAssignableFrom(aRequest.ViewModelType)
                && !aRequest.IsNonBrowsableRootView()
                && !ViewModelLogic.IsDirectSearchChild(aRequest.ViewModelType)
                && !aRequest.IsBrowseRoot()
                && !ViewModelLogic.IsFooterViewModel(aRequest.ViewModelType);
        }

        /// <summary>
        /// Browsable tile root types count as roots, except media endpoint view models. Those are
        /// roots only while their parameters carry no datum: a null or empty DatumJson marks the
        /// top of the endpoint.
        /// </summary>
        public static bool IsBrowseRoot(this MvxViewModelRequest aRequest)
        {
            if (aRequest != null && ViewModelLogic.IsBrowsableTileRootType(aRequest.ViewModelType))
            {
                if (typeof(IMediaEndpointViewModel).IsAssignableFrom(aRequest.ViewModelType))
                {
                    IMediaEndpointNavigationParameters parameters = ExtractNavigationParameters(aRequest) as IMediaEndpointNavigationParameters;
                    Do.Assert(parameters != null);

                    if (string.IsNullOrEmpty(parameters.DatumJson))
                    {
                        return true;
                    }

                    return false;
                }

                return true;
            }

            return false;
        }

        public static bool IsNonBrowsableRootView(this MvxViewModelRequest aRequest)
        {
            return aRequest != null && ViewModelLogic.IsNonBrowsableRootView(aRequest.ViewModelType);
        }
    }
}
