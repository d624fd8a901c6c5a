using System;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace Kazoo.Core.ViewModels.Types
{
    /// <summary>
    /// One tab of a tabbed view model; TabLoaded goes true once its content is in.
    /// </summary>
    public interface ITabViewModel : INavigableViewModel
    {
        string Title { get; }
        bool TabSelected { get; set; }
        IObservable<bool> TabLoaded { get; }
    }

    public interface ISettingsTabViewModel : ITabViewModel
    {
    }

    public interface IMediaEndpointTabViewModel : ITabViewModel
    {
        ITag Tag { get; }
        bool IsEmpty { get; }
    }

    public interface ISearchTabViewModel : IMediaEndpointTabViewModel
    {
        bool PresentationHintSimpleView { get; }
    }

    /// <summary>
    /// What the TabsController drives: it asks for the tabs, then hands back the loaded ones to
    /// show and says when all have loaded.
    /// </summary>
    public interface ITabsView
    {
        bool Loading { set; }
        IEnumerable<ITabViewModel> Tabs { set; }
        IEnumerable<ITabViewModel> CreateTabs();
        bool ShouldShowLoadedTab(ITabViewModel aTab);
        void LoadCompleted();
    }

    public interface ITabbedViewModel : ITabsView, IDisposable
    {
    }
}
