/*
 * SuspendableMvxViewModel holds back property change notifications while suspended and replays
 * each held property name once on resume. NavigableViewModel builds on it: it keeps typed
 * navigation parameters, links children to their parent through ParentId, and reports
 * initialisation to the model's navigation controller. The expected order is construction, which
 * creates default parameters, then Init, which may replace them from a serialized string, then
 * Initialise, which informs the controller and runs OnInitialised. Because view models start
 * suspended, bindings see no changes until the first Resume.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using Kazoo.Core.Models;

namespace Kazoo.Core.ViewModels.Types
{
    /// <summary>
    /// CreateDefaultParameters needs TNavigationParameters to have a public parameterless
    /// constructor, or Activator throws; subclasses can override it to supply parameters another
    /// way.
    /// </summary>
    public abstract class NavigableViewModel<TNavigationParameters> : SuspendableMvxViewModel, INavigableViewModel
        where TNavigationParameters : class, INavigationParameters
    {
        protected readonly Controllers.INavigationController iNavigationController;
        protected readonly IModel iModel;

        public abstract bool IsRoot { get; }

        /// <summary>
        /// Resolves the model from the MvvmCross container, so IModel must be registered before
        /// this constructor runs.
        /// </summary>
        public NavigableViewModel()
            : this(MvvmCross.Platform.Mvx.Resolve<IModel>())
        {
     
        }

        public NavigableViewModel(IModel aModel)
        {
            iModel = aModel;
            iNavigationController = aModel.NavigationController;
            // This is a virtual call in a constructor, so an override runs before the derived
            // constructor body and cannot rely on derived fields being set.
            Parameters = CreateDefaultParameters();
        }

        /// <summary>
        /// Uses a caller-given parent id rather than this view model's own id.
        /// </summary>
        protected void ShowViewModel<TViewModel, TChildParameters>(TChildParameters aParameters, string aParentId)
            where TViewModel : INavigableViewModel
            where TChildParameters : INavigationParameters
        {
            aParameters.ParentId = aParentId;
            iNavigationController.ShowViewModel<TViewModel, TChildParameters>(aParameters);
        }

        protected void ShowViewModel<TViewModel, TChildParameters>(TChildParameters aParameters)
            where TViewModel : INavigableViewModel
            where TChildParameters : INavigationParameters
        {
            // Links the child to this view model by copying this view model's Id into the child's
            // ParentId.
            aParameters.ParentId = Parameters.Id;
            iNavigationController.ShowViewModel<TViewModel, TChildParameters>(aParameters);
        }

        protected void ShowViewModel(INavigableViewModel aViewModel)
        {
            aViewModel.Parameters.ParentId = Parameters.Id;
            iNavigationController.ShowViewModel(aViewModel);
        }

        public TNavigationParameters Parameters { get; set; }
        INavigationParameters INavigableViewModel.Parameters
        {
            get
            {
                // These are `as` casts, so setting parameters of another type through the
                // interface leaves Parameters null instead of throwing.
                return Parameters as INavigationParameters;
            }
            set
            {
                Parameters = value as TNavigationParameters;
            }
        }

        public void Init(string aSerializedNavigationParameters)
        {
            // A null string keeps the parameters created in the constructor; either way,
            // Initialise runs next.
            if (aSerializedNavigationParameters != null)
            {
                Parameters = NavigationParameterSerialization.Deserialize<TNavigationParameters>(aSerializedNavigationParameters);
            }

            Initialise();
        }

        public void Initialise()
        {
            // The controller is told first and OnInitialised runs second; the default
            // OnInitialised only asserts that Parameters is set.
            iNavigationController.ViewModelInitialised(this);
            OnInitialised();
        }

        protected virtual TNavigationParameters CreateDefaultParameters() => Activator.CreateInstance<TNavigationParameters>();
        protected virtual void OnInitialised()
        {
            Do.Assert(Parameters != null);
        }

        public virtual void Close()
        {
            Close(this);
        }
    }

    public abstract class SuspendableMvxViewModel : MvxViewModel, ISuspendableViewModel
    {
        protected bool iIsSuspended;
        /// <summary>
        /// Names of properties whose change events were swallowed while suspended, kept in
        /// first-seen order without duplicates.
        /// </summary>
        private List<string> iInterceptedPropertyChangedEvents;

        public bool IsSuspended
        {
            get { return iIsSuspended; }
        }

        public SuspendableMvxViewModel()
            : base()
        {
            // Starts suspended, so no PropertyChanged event reaches bindings until the first
            // Resume.
            iIsSuspended = true;
            iInterceptedPropertyChangedEvents = new List<string>();
        }


        public void Suspend()
        {
            // Repeated calls do nothing; OnSuspend runs only on the change from resumed to
            // suspended.
            if (!iIsSuspended)
            {
                iIsSuspended = true;
                OnSuspend();
            }
        }

        public void Resume()
        {
            if (iIsSuspended)
            {
                // The flag is cleared before the replay, so the calls below pass through the
                // interceptor instead of being queued again. Example: if Title changed twice and
                // Count once while suspended, the replay raises Title, then Count.
                iIsSuspended = false;
                OnResume();

                foreach (var propertyName in iInterceptedPropertyChangedEvents)
                {
                    RaisePropertyChanged(propertyName);
                }
                iInterceptedPropertyChangedEvents.Clear();
            }
        }

        protected virtual void OnSuspend()
        {

        }


        protected virtual void OnResume()
        {

        }

        /// <summary>
        /// Returning DoNotRaisePropertyChanged makes MvvmCross drop the event. Only the property
        /// name is remembered.
        /// </summary>
        protected override MvxInpcInterceptionResult InterceptRaisePropertyChanged(PropertyChangedEventArgs changedArgs)
        {
            if (iIsSuspended)
            {
                if (!iInterceptedPropertyChangedEvents.Contains(changedArgs.PropertyName))
                    iInterceptedPropertyChangedEvents.Add(changedArgs.PropertyName);
                return MvxInpcInterceptionResult.DoNotRaisePropertyChanged;
            }
            else
            {
                return base.InterceptRaisePropertyChanged(changedArgs);
            }
        }


    }
}
