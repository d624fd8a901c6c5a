/*
 * Turns the snapshots of a SessionModel into paged VirtualSnapshots and hands each one, with the
 * source snapshot's Alpha, to a supplied action. UpdateSnapshot feeds the session model, whose
 * Snapshot watchable the constructor watches. For each non-null value, a new SnapshotPager and
 * VirtualSnapshot are built and the action is called. After that the previous pair is disposed, so
 * the action gets the new snapshot before the old one goes away. A null value, and Dispose, send
 * (null, null) to the action.
 */
using System;
using System.Collections.Generic;
using ohLog;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class SnapshotReader<T> : ISnapshotReader<T>, IUpdateableSessionModel<T>
    {
        /// <summary>
        /// Passed to every SnapshotPager as its cache size.
        /// </summary>
        private readonly int kCachSize = 20;
        readonly Action<VirtualSnapshot<T>, IEnumerable<uint>> iAction;
        readonly SessionModel<T> iSessionModel;
        readonly IDisposable iSnapshotWatcher;
        SnapshotPager<T> iPager;
        VirtualSnapshot<T> iSnapshot;

        /// <summary>
        /// Passes a cleanup action that does nothing.
        /// </summary>
        public SnapshotReader(IWatchableThread aThread, ILog aLog, uint aPageSize, Action<VirtualSnapshot<T>, IEnumerable<uint>> aAction, Func<T> aCreateMissingItem, Action<Exception> errorCallback) : this(aThread, aLog, aPageSize, aAction, aCreateMissingItem, (b)=>{}, errorCallback)
        {
        }

        public SnapshotReader(IWatchableThread aThread, ILog aLog, uint aPageSize, Action<VirtualSnapshot<T>, IEnumerable<uint>> aAction, Func<T> aCreateMissingItem, Action<T> aActionCleanup, Action<Exception> errorCallback)
        {
            iAction = aAction;

            iSessionModel = new SessionModel<T>(aThread);

            iSnapshotWatcher = iSessionModel.Snapshot.CreateWatcher(s => {
                VirtualSnapshot<T> oldSnapshot = iSnapshot;
                SnapshotPager<T> oldPager = iPager;

                if (s.Value != null)
                {
                    iPager = new SnapshotPager<T>(aThread, s.Value, aPageSize, kCachSize, aCreateMissingItem, aActionCleanup);
                    iSnapshot = new VirtualSnapshot<T>(aThread, iPager, aLog, errorCallback);
                    // The action is called while the old snapshot and pager are still alive; they
                    // are disposed only after it returns.
                    iAction(iSnapshot, s.Value.Alpha);
                }
                else
                {
                    iPager = null;
                    iSnapshot = null;
                    iAction(null, null);
                }

                if (oldSnapshot != null)
                {
                    oldSnapshot.Dispose();
                }
                if (oldPager != null)
                {
                    oldPager.Dispose();
                }
            });
        }

        public void Dispose()
        {
            // The action is told (null, null) before the pager and snapshot are disposed.
            iAction(null, null);

            if (iPager != null)
            {
                iPager.Dispose();
                iPager = null;
            }
            if (iSnapshot != null)
            {
                iSnapshot.Dispose();
                iSnapshot = null;
            }

            iSnapshotWatcher.Dispose();
            iSessionModel.Dispose();
        }

        public IWatchable<INeverNull<IWatchableSnapshot<T>>> Snapshot
        {
            get
            {
                return iSessionModel.Snapshot;
            }
        }
        public void UpdateSnapshot(IWatchableSnapshot<T> aSnapshot)
        {
            iSessionModel.UpdateSnapshot(aSnapshot);
        }
    }
}
