/*
 * Base for the settings tabs: title and selection live in the navigation parameters, so they are
 * usable only once those are set, and TabLoaded turns true when the tab is initialised.
 */
using System;
using System.Reactive.Subjects;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    /// <summary>
    /// A tab of the settings screen: its title is the one the screen gives it, and it has loaded
    /// once initialised.
    /// </summary>
    public abstract class SettingsTabViewModel : NavigableViewModel<TabbedNavigationParameters>, ISettingsTabViewModel, IDisposable
    {
        /// <summary>
        /// Starts false and keeps its last value, so a subscriber that arrives after initialisation
        /// still receives true at once.
        /// </summary>
        private readonly BehaviorSubject<bool> iTabLoaded = new BehaviorSubject<bool>(false);

        protected SettingsTabViewModel(IModel aModel)
            : base(aModel)
        {
        }

        public override bool IsRoot => false;

        public string Title => Parameters.Title;

        public bool TabSelected
        {
            get { return Parameters.Selected; }
            set { Parameters.Selected = value; }
        }

        public IObservable<bool> TabLoaded => iTabLoaded;

        protected override void OnInitialised()
        {
            base.OnInitialised();
            iTabLoaded.OnNext(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses dispose their own watchers here and then call this base.
        /// </summary>
        protected virtual void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                iTabLoaded.Dispose();
            }
        }
    }
}
