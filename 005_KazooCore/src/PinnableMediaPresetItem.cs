/*
 * Extends a media preset item with a pin command whose visibility and executability follow the
 * pins manager. A watcher on the manager's state recomputes ShowCommandPin on each change, then
 * raises both the property change and CanExecuteChanged so bindings refresh. Executing the command
 * passes the preset to the supplied pin action. Disposing releases that watcher once.
 */
using System;

using MvvmCross.Core.ViewModels;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class PinnableMediaPresetItem : MediaPresetItem, IPinnableMediaPresetItem
    {
        private readonly MvxCommand commandPin;
        private readonly IDisposable watcherPinsAvailable;

        public PinnableMediaPresetItem(IMediaPreset preset, Pins.IPinsManager pinsManager, Action<IMediaPreset> pinAction)
            : base(preset)
        {
            // CanExecute reads ShowCommandPin, so the command is enabled exactly when it is shown.
            commandPin = new MvxCommand(() => pinAction(preset), () => ShowCommandPin);
            this.watcherPinsAvailable = pinsManager.State.CreateWatcher(state =>
            {
                // Needs both an available pins state and CanPin approving this particular preset.
                ShowCommandPin = state.Available && pinsManager.CanPin(preset);
                this.RaisePropertyChanged(() => ShowCommandPin);
                this.commandPin.RaiseCanExecuteChanged();
            });
        }

        public bool ShowCommandPin { get; set; }
        public virtual IMvxCommand CommandPin
        {
            get { return this.commandPin; }
        }

        private bool disposed;

        protected override void Dispose(bool disposing)
        {
            // The flag stops the watcher being disposed twice, while the base class still receives
            // every call.
            if (disposing && !this.disposed)
            {
                this.disposed = true;
                this.watcherPinsAvailable.Dispose();
            }

            base.Dispose(disposing);
        }
    }
} // namespace Kazoo.Core
