/*
 * Base for view models that follow the model's current room: a watcher calls the subclass's
 * UpdateRoom on each room change, and subclasses call UpdateSnapshot to attach a reader to a
 * snapshot source.
 */
using System;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public abstract class RoomViewModel<T> : SnapshotViewModel<T, NavigationParameters>
    {
        private readonly IDisposable iWatcher;
        private ISnapshotReader<T> iSnapshotReader;
        private IDisposable iSnapshotWatcher;

        private bool disposed;

        protected abstract void UpdateRoom(IModelRoom aModelRoom);

        protected RoomViewModel(Kazoo.Core.IModel aModel)
            : base(aModel)
        {
            // This is set up in the base constructor, so UpdateRoom is registered before any
            // subclass constructor body has run.
            iWatcher = aModel.Room.CreateWatcher(UpdateRoom);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                
                iWatcher.Dispose();
                DisposeExistingReader();
            }
        }

        public override bool IsRoot
        {
            get { return true; }
        }

        /// <summary>
        /// Each field is checked and then nulled, so the method can run repeatedly.
        /// </summary>
        protected virtual void DisposeExistingReader()
        {
            if (iSnapshotWatcher != null)
            {
                iSnapshotWatcher.Dispose();
                iSnapshotWatcher = null;
            }
            if (iSnapshotReader != null)
            {
                iSnapshotReader.Dispose();
                iSnapshotReader = null;
            }
        }

        /// <summary>
        /// Overwrites the current reader and watcher without releasing them, so
        /// DisposeExistingReader must run first, as the radio view model does.
        /// </summary>
        protected void UpdateSnapshot(IWatchable<IWatchableSnapshot<T>> aSnapshot)
        {
            iSnapshotReader = CreateReader();
            iSnapshotWatcher = aSnapshot.CreateWatcher(iSnapshotReader.UpdateSnapshot);
        }
    }
}
