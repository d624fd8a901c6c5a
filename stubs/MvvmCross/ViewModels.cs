// Stand-in for MvvmCross.Core.ViewModels' view models and navigation: a view model asks to show
// another by a request (type and string parameters) or to close itself; both go to the host's
// presenter (IMvxViewPresenter), which loads the view model through IMvxViewModelLoader.
using System;
using System.Collections.Generic;
using MvvmCross.Core.Platform;
using MvvmCross.Core.Views;
using MvvmCross.Platform;

namespace MvvmCross.Core.ViewModels
{
    public interface IMvxBundle
    {
        IDictionary<string, string> Data { get; }
    }

    public class MvxViewModelRequest
    {
        public Type ViewModelType { get; set; }
        public IDictionary<string, string> ParameterValues { get; set; }
        public IDictionary<string, string> PresentationValues { get; set; }
    }

    public interface IMvxViewModel
    {
        void Start();
    }

    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
    }

    public abstract class MvxNavigatingObject : MvxNotifyPropertyChanged
    {
        protected bool ShowViewModel<TViewModel>(object parameterValuesObject = null, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel
        {
            return ShowViewModel(typeof(TViewModel), parameterValuesObject.ToSimplePropertyDictionary(), presentationBundle);
        }

        protected bool ShowViewModel(Type viewModelType, IDictionary<string, string> parameterValues, IMvxBundle presentationBundle = null)
        {
            var request = new MvxViewModelRequest
            {
                ViewModelType = viewModelType,
                ParameterValues = parameterValues ?? new Dictionary<string, string>(),
                PresentationValues = presentationBundle?.Data,
            };
            if (!Mvx.TryResolve(out IMvxViewPresenter presenter))
            {
                return false;
            }
            presenter.Show(request);
            return true;
        }

        protected bool Close(IMvxViewModel viewModel)
        {
            if (!Mvx.TryResolve(out IMvxViewPresenter presenter))
            {
                return false;
            }
            presenter.Close(viewModel);
            return true;
        }
    }

    public abstract class MvxViewModel : MvxNavigatingObject, IMvxViewModel
    {
        /// <summary>
        /// Called by the loader after Init.
        /// </summary>
        public virtual void Start()
        {
        }
    }

    public interface IMvxViewModelLoader
    {
        IMvxViewModel LoadViewModel(MvxViewModelRequest request, IMvxBundle savedState);
        IMvxViewModel ReloadViewModel(IMvxViewModel viewModel, MvxViewModelRequest request, IMvxBundle savedState);
    }

    /// <summary>
    /// Builds the view model through the IoC container (constructor parameters resolved), calls its
    /// Init with the request's parameters bound by name, then Start.
    /// </summary>
    public class MvxViewModelLoader : IMvxViewModelLoader
    {
        public IMvxViewModel LoadViewModel(MvxViewModelRequest request, IMvxBundle savedState)
        {
            var viewModel = (IMvxViewModel)MvvmCross.Platform.IoC.MvxSimpleIoCContainer.Instance.IoCConstruct(request.ViewModelType);
            return ReloadViewModel(viewModel, request, savedState);
        }

        public IMvxViewModel ReloadViewModel(IMvxViewModel viewModel, MvxViewModelRequest request, IMvxBundle savedState)
        {
            foreach (var init in viewModel.GetType().GetMethods())
            {
                if (init.Name == "Init" && !init.IsStatic)
                {
                    init.Invoke(viewModel, request.ParameterValues.ReadParameters(init.GetParameters()));
                }
            }
            viewModel.Start();
            return viewModel;
        }
    }

    public interface IMvxAppStart
    {
        void Start(object hint = null);
    }

    /// <summary>
    /// Shows TViewModel when the host starts the app.
    /// </summary>
    public class MvxAppStart<TViewModel> : MvxNavigatingObject, IMvxAppStart where TViewModel : IMvxViewModel
    {
        public void Start(object hint = null)
        {
            ShowViewModel<TViewModel>();
        }
    }

    public abstract class MvxApplication
    {
        protected void RegisterAppStart<TViewModel>() where TViewModel : IMvxViewModel
        {
            Mvx.RegisterSingleton<IMvxAppStart>(new MvxAppStart<TViewModel>());
        }
    }
}

namespace MvvmCross.Core.Views
{
    /// <summary>
    /// Implemented by the host and registered in Mvx: told what to show and what to close.
    /// </summary>
    public interface IMvxViewPresenter
    {
        void Show(MvvmCross.Core.ViewModels.MvxViewModelRequest request);
        void Close(MvvmCross.Core.ViewModels.IMvxViewModel viewModel);
    }

    public interface IMvxViewFinder
    {
        Type GetViewType(Type viewModelType);
    }
}
