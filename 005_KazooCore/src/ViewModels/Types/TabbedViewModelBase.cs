/*
 * Base view model for a screen made of tabs. CreateTabs builds the tab view models from
 * OnCreateTabs, merges any navigation parameters saved under each tab's id and initialises each
 * one. LoadTabs hands loading to a TabsController built around this view model. LoadCompleted runs
 * OnLoadCompleted and selects a tab; while suspended, the call is deferred and replayed on resume
 * through the model's watchable thread. Helpers parse "label,id" strings fetched from a streaming
 * service's media endpoint into tab parameters, and Close and Dispose tear down the tabs, handler
 * and controller.
 */
using System;
using System.Collections.Generic;
using Kazoo.Core.Controllers;
using Kazoo.Core.Models;
using CyreTro.Os.App;
using MvvmCross.Core.ViewModels;
using System.Linq;

namespace Kazoo.Core.ViewModels.Types
{
    public abstract class TabbedViewModelBase<TNavigationParameters> : NavigableViewModel<TNavigationParameters>, ITabbedViewModel
        where TNavigationParameters : class, INavigationParameters
    { 
        protected readonly DisposeHandler iDisposeHandler;
        bool iLoading;

        readonly TabsController iTabsController;
        IEnumerable<ITabViewModel> iTabs;
        Action iLoadCompletedOnResume;

        protected abstract IEnumerable<ITabViewModel> OnCreateTabs();

        protected TabbedViewModelBase(IModel aModel)
            : base(aModel)
        {
            iDisposeHandler = new DisposeHandler();
            iTabsController = new TabsController(this);
            // Close and Select iterate Tabs, so it starts empty rather than null until something
            // assigns it.
            iTabs = Enumerable.Empty<ITabViewModel>();
        }

        protected virtual void LoadTabs()
        {
            // Loading is skipped once the view model has been disposed.
            iDisposeHandler.WhenNotDisposed(() =>
            {
                iTabsController.LoadTabs();
            });
        }

        public IEnumerable<ITabViewModel> CreateTabs()
        {
            // Materialised once so that the same instances are initialised and returned;
            // enumerating OnCreateTabs again could create new ones.
            IList<ITabViewModel> tabs = OnCreateTabs().ToList();
            foreach (ITabViewModel tabVm in tabs)
            {
                // Parameters found under the tab's id are merged before Initialise, so the tab
                // starts with them.
                INavigationParameters navigationParameters = iModel.NavigationController.FindParameters(tabVm.Parameters.Id);
                if(navigationParameters != null)
                {
                    tabVm.Parameters.Merge(navigationParameters);
                }

                tabVm.Initialise();
            }
            return tabs;
        }

        public virtual bool ShouldShowLoadedTab(ITabViewModel aTab)
        {
            return true;
        }

        public void LoadCompleted()
        {
            // The stored action re-enters LoadCompleted, which defers again if the view is still
            // suspended.
            if (IsSuspended)
            {
                iLoadCompletedOnResume = () => LoadCompleted();
                return;
            }
            
            // Cleared so a later resume does not replay a load that has already completed.
            iLoadCompletedOnResume = null;
            OnLoadCompleted();

            SelectFirstTab();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs later on the watchable thread and is skipped if disposal happened in between.
            if (iLoadCompletedOnResume != null) iModel.WatchableThread.Schedule(() => { iDisposeHandler.WhenNotDisposed(() => { iLoadCompletedOnResume(); }); });
        }

        protected virtual void OnLoadCompleted() { }

        bool hasSelectedFirstTab = false;
        public void Select(ITabViewModel aTab)
        {
            // Once any tab has been selected, SelectFirstTab does nothing, so a later
            // LoadCompleted does not override that choice.
            hasSelectedFirstTab = true;
            foreach (ITabViewModel tab in iTabs)
            {
                tab.TabSelected = (tab == aTab);
            }
            ShowViewModel(aTab);
        }

        protected virtual void SelectFirstTab()
        {
            // Prefers a tab already flagged as selected, otherwise the first tab; with no tabs
            // nothing is selected.
            ITabViewModel lastSelectedTab = Tabs.FirstOrDefault(t => t.TabSelected);
            var tab = lastSelectedTab ?? Tabs.FirstOrDefault();

            if (tab != null && !hasSelectedFirstTab)
            {
                Select(tab);
            }
        }

        public IEnumerable<ITabViewModel> Tabs
        {
            get { return iTabs; }
            set { iTabs = value; RaisePropertyChanged(() => Tabs); }
        }

        public bool Loading
        {
            get { return iLoading; }
            set {
                iLoading = value;
                RaisePropertyChanged(() => Loading);
            }
        }

        public override void Close()
        {
            // Each tab is closed before this view model closes itself.
            foreach (ITabViewModel tab in iTabs)
            {
                tab.Close();
            }

            base.Close();
        }

        protected List<TParameters> ParseTabParamsFromEndpoint<TParameters>(IEnumerable<string> aTabsFromEndpoint, Func<string, uint, TParameters> aCreateFn) where TParameters: TNavigationParameters
        {
            var tagmanager = new TagManager();
            var retParams = new List<TParameters>();
            foreach (string tab in aTabsFromEndpoint)
            {
                // Entries without a comma or with a non-numeric id are skipped; "Albums,12" yields
                // label Albums and id 12.
                string[] subString = tab.Split(',');
                if (subString.Length > 1)
                {
                    string label = subString[0];
                    uint id = 0;
                    if (uint.TryParse(subString[1], out id))
                    {
                        //Overwrite Ohm's Global Id, with our Id
                        var tabId = id == tagmanager.Global.Hash.Id ? tagmanager.Audio.Tracks.Id : id;
                        retParams.Add(aCreateFn(label, tabId));
                    }
                }
            }
            return retParams;
        }

        protected List<TParameter> GetTabsFromStreamingService<TParameter>(string aStreamingServiceId, string[] aLocale, Func<string, uint, TParameter> aCreateFn) where TParameter : TNavigationParameters
        {
            // A null endpoint leaves the result empty.
            var mediaendpoint = iModel.MediaEndpointManager.MediaEndpoint(aStreamingServiceId).Value.Value;

            var endpoints = new List<TParameter>();

            if (mediaendpoint != null)
            {
                // The callback reassigns the local list rather than filling it, so the caller only
                // sees parsed tabs if FetchTabs invokes the callback before returning.
                mediaendpoint.FetchTabs(tabs =>
                {
                    endpoints = ParseTabParamsFromEndpoint<TParameter>(tabs, aCreateFn);
                }, aLocale);
            }

            return endpoints;
        }

        bool disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
         
        protected virtual void Dispose(bool disposing)
        {
            // The handler is disposed before the tabs controller, and the flag makes repeated
            // calls no-ops.
            if (disposing && !disposed)
            {
                disposed = true;
                iDisposeHandler.Dispose();
                iTabsController.Dispose();
            }
        }
         
    }
}
