/*
 * Keeps a tabs view in step with its tab view models as they finish loading. LoadTabs clears all
 * three lists, marks the view as loading, asks the view to create fresh tabs, and subscribes to
 * each tab's TabLoaded stream, then disposes the previous subscription and the previous tabs. When
 * a tab reports that it has loaded, it is added to the visible list in its original position if
 * the view accepts it. Once every tab has reported, loading is switched off and LoadCompleted is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

using Kazoo.Core.ViewModels.Types;

using MvvmCross.Platform.Core;

using CyreTro.Os.App;

namespace Kazoo.Core.Controllers
{
    class TabsController : IDisposable
    {
        private readonly DisposeHandler iDisposeHandler = new DisposeHandler();

        private readonly List<ITabViewModel> iTabs = new List<ITabViewModel>();
        private readonly List<ITabViewModel> iLoadedTabs = new List<ITabViewModel>();
        private readonly List<ITabViewModel> iVisibleTabs = new List<ITabViewModel>();

        private readonly ITabsView iTabsView;
        private IDisposable iSubscriptionIndividualTabLoaded;

        public TabsController(ITabsView aTabsView)
        {
            iTabsView = aTabsView;
        }

        public void LoadTabs()
        {
            using (iDisposeHandler.Lock())
            {
                var old = iTabs.ToArray();

                iTabs.Clear();
                iLoadedTabs.Clear();
                iVisibleTabs.Clear();

                iTabsView.Loading = true;

                // The view is given the same list instance that later insertions fill, and it is
                // reassigned after each insertion so it sees the change.
                iTabsView.Tabs = iVisibleTabs;
                iTabs.AddRange(iTabsView.CreateTabs());

                if (iSubscriptionIndividualTabLoaded != null)
                {
                    iSubscriptionIndividualTabLoaded.Dispose();
                }

                // DistinctUntilChanged on each tab, followed by Distinct across all tabs, means
                // each tab reaches OnTabLoaded at most once: the first time its TabLoaded stream
                // emits true.
                iSubscriptionIndividualTabLoaded = iTabs.Select(t => t.TabLoaded.DistinctUntilChanged().Select(b => Tuple.Create(t, b))).Merge().Where(t => t.Item2).Select(t => t.Item1).Distinct().Subscribe(OnTabLoaded);

                foreach (var tabViewModel in old)
                {
                    tabViewModel.DisposeIfDisposable();
                }
            }
        }

        private void OnTabLoaded(ITabViewModel aTab)
        {
            if (iTabsView.ShouldShowLoadedTab(aTab))
            {
                AddToVisiblePreservingOrder(aTab);
                iTabsView.Tabs = iVisibleTabs;
            }

            iLoadedTabs.Add(aTab);

            // Because each tab arrives only once, the two counts match exactly when the last tab
            // has loaded. If CreateTabs returns no tabs, this line is never reached and
            // LoadCompleted is not called.
            if (iLoadedTabs.Count() == iTabs.Count())
            {
                OnTabsLoaded();
            }
        }

        /// <summary>
        /// The insertion index is the number of tabs ahead of aTab in iTabs that are already
        /// visible. For example, with tabs A, B, C where only C is visible, loading B counts
        /// nothing before reaching B, so B is inserted at index 0 and the order becomes B, C.
        /// </summary>
        private void AddToVisiblePreservingOrder(ITabViewModel aTab)
        {
            Do.Assert(iTabs.Contains(aTab));

            var index = 0;

            foreach (var t in iTabs)
            {
                if (aTab.Equals(t))
                {
                    break;
                }

                if (iVisibleTabs.Contains(t))
                {
                    index++;
                }
            }

            iVisibleTabs.Insert(index, aTab);
        }

        private void OnTabsLoaded()
        {
            iTabsView.Loading = false;
            iTabsView.LoadCompleted();
        }

        public void Dispose()
        {
            iDisposeHandler.Dispose();

            if (iSubscriptionIndividualTabLoaded != null)
            {
                iSubscriptionIndividualTabLoaded.Dispose();
                iSubscriptionIndividualTabLoaded = null;
            }

            iVisibleTabs.Clear();
            iLoadedTabs.Clear();
            iTabs.ForEach(t => t.DisposeIfDisposable());
            iTabs.Clear();
        }
    }
}
