using System;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    /// <summary>
    /// The search screen of the selected tile. It keeps search visible while it lives and shows,
    /// under itself, the results of the current term as search tabs, or a placeholder when there
    /// is no term yet or the source cannot be searched. Each new term starts new result tabs.
    /// </summary>
    public class SearchViewModel : NavigableViewModel<MediaEndpointSearchTabbedNavigationParameters>, IDisposable
    {
        private bool iVisible;
        private bool disposed;

        public SearchViewModel(IModel aModel)
            : base(aModel)
        {
        }

        public override bool IsRoot
        {
            get { return false; }
        }

        public string SearchTerm
        {
            get { return Parameters.Search; }
            set { Search(value); }
        }

        public void Search(string aTerm)
        {
            Parameters.Search = aTerm ?? string.Empty;
            RaisePropertyChanged(() => SearchTerm);
            iModel.Search.SetSearchChanged(Parameters.Search);
            ShowResults();
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            if (!iVisible)
            {
                iVisible = true;
                iModel.Search.SetVisible(true);
            }
            ShowResults();
        }

        private void ShowResults()
        {
            if (!iModel.Search.CurrentProfile.Value.Available)
            {
                ShowViewModel<SearchUnavailableViewModel, NavigationParameters>(new NavigationParameters { Id = Parameters.Id + ".unavailable" });
            }
            else if (string.IsNullOrEmpty(Parameters.Search))
            {
                ShowViewModel<NoSearchViewModel, NavigationParameters>(new NavigationParameters { Id = Parameters.Id + ".none" });
            }
            else
            {
                var parameters = (MediaEndpointSearchTabbedNavigationParameters)Parameters.Clone();
                parameters.Id = Parameters.Id + ".tabs";
                iModel.Search.SetSearching(true);
                ShowViewModel<MyMusicSearchTabbedViewModel, MediaEndpointSearchTabbedNavigationParameters>(parameters);
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                if (iVisible)
                {
                    iModel.Search.SetVisible(false);
                }
            }
        }
    }
}
