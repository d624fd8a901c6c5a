/*
 * Exposes the busy state of whichever tile is currently selected. The constructor watches the
 * selected tile, and on each change it disposes the previous tile's busy-state watcher, then
 * either subscribes to the new tile's BusyState or reports Loading when no tile is selected.
 * Dispose releases both watchers.
 */
using System;

using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class BusyViewModel : NavigableViewModel<NavigationParameters>, IDisposable
    {
        private readonly IDisposable iWatcherSelectedTile;
        private IDisposable iWatcherBusyState;
        private EBusyState iBusyState;
        private Boolean disposed;

        public BusyViewModel(IModel aModel)
            : base(aModel)
        {
            this.iWatcherSelectedTile = aModel.Tiles.SelectedTile.CreateWatcher(tile =>
            {
                // The old watcher is dropped first so that the previous tile cannot overwrite the
                // new tile's state.
                this.DisposeBusyStateWatcher();

                if (tile.HasValue)
                {
                    this.iWatcherBusyState = tile.Value.BusyState.CreateWatcher(state => this.BusyState = state);
                }
                else
                {
                    // Current selected tile is not browsable.
                    this.BusyState = EBusyState.Loading;
                }
            });
        }

        public EBusyState BusyState
        {
            get
            {
                return this.iBusyState;
            }
            // Only the watchers set this value. Every set raises a change notification, even when
            // the value is unchanged.
            private set
            {
                this.iBusyState = value;
                this.RaisePropertyChanged(() => this.BusyState);
            }
        }

        private void DisposeBusyStateWatcher()
        {
            if (this.iWatcherBusyState != null)
            {
                this.iWatcherBusyState.Dispose();
                this.iWatcherBusyState = null;
            }
        }

        public override Boolean IsRoot
        {
            get
            {
                return true;
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body at most once, and a call with disposing false releases nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing && !this.disposed)
            {
                this.disposed = true;
                this.DisposeBusyStateWatcher();
                this.iWatcherSelectedTile.Dispose();
            }
        }
    }
}
