/*
 * Wraps another MvvmCross view-model loader so that the navigation controller gets the first
 * chance to supply an existing view model for a request, and the base loader builds one only when
 * that lookup returns null. Either way, the navigation controller is then told which model was
 * produced and whether it was found rather than created. Reloads pass straight through to the base
 * loader, and the generic overloads drop their parameter and reuse the non-generic path.
 */
using MvvmCross.Core.ViewModels;

using IMvxViewModel = MvvmCross.Core.ViewModels.IMvxViewModel;
using MvxViewModelRequest = MvvmCross.Core.ViewModels.MvxViewModelRequest;

namespace Kazoo.Core.Controllers.Kazoo.Core.Controllers
{
    public class KazooViewModelLoader : IMvxViewModelLoader
    {
        private readonly INavigationController iNavigationController;
        private readonly IMvxViewModelLoader iBaseLoader;

        public KazooViewModelLoader(IMvxViewModelLoader aBaseLoader, INavigationController aNavigationController)
        {
            iBaseLoader = aBaseLoader;
            iNavigationController = aNavigationController;
        }

        #region IMvxViewModelLoader Members

        public IMvxViewModel LoadViewModel(MvxViewModelRequest aRequest, IMvxBundle aSavedState)
        {
            IMvxViewModel model = iNavigationController.FindViewModel(aRequest);

            // True only when the navigation controller supplied the model, so ViewModelLoaded can
            // tell reuse apart from fresh creation.
            var foundModel = model != null;

            if (model == null)
            {
                model = iBaseLoader.LoadViewModel(aRequest, aSavedState);
            }

            iNavigationController.ViewModelLoaded(model, foundModel);

            return model;
        }

        public IMvxViewModel LoadViewModel<TParameter>(MvxViewModelRequest request, TParameter param, IMvxBundle savedState)
        {
            return LoadViewModel(request, savedState);
        }

        public IMvxViewModel ReloadViewModel(IMvxViewModel viewModel, MvxViewModelRequest request, IMvxBundle savedState)
        {
            return iBaseLoader.ReloadViewModel(viewModel, request, savedState);
        }

        public IMvxViewModel ReloadViewModel<TParameter>(MvvmCross.Core.ViewModels.IMvxViewModel<TParameter> viewModel, TParameter param, MvxViewModelRequest request, IMvxBundle savedState)
        {
            return ReloadViewModel(viewModel, request, savedState);
        }

        #endregion
    }
}
