/*
 * Base view model that holds a paged virtual snapshot of items plus an optional alphabetical
 * index, and publishes both as bindable properties. Subclasses get a SnapshotReader from
 * CreateReader, which is wired to UpdateSnapshot. Each delivered snapshot, or null while loading,
 * resets Loading, IsEmpty, IndexList and HasIndexList and raises change notifications for all five
 * properties. ConvertToIndexList turns per-group counts into starting positions. Dispose releases
 * the DisposeHandler once, and OnInitialised asserts that this has not yet happened.
 */
using System;
using System.Collections.Generic;
using MvvmCross.Plugins.Messenger;
using CyreTro.Os.App;
using System.Linq;
using Kazoo.Core.Models;

namespace Kazoo.Core.ViewModels.Types
{
    public abstract class SnapshotViewModel<T, TNavigationParameters> : NavigableViewModel<TNavigationParameters>, ISnapshotViewModel<T>
        where TNavigationParameters : class, INavigationParameters
    {
        /// <summary>
        /// The index list is only offered when the snapshot has more than this many items, so short
        /// lists hide the jump index.
        /// </summary>
        const uint kNumItemsToShowIndexList = 20;

        bool iIsEmpty;
        bool iHasIndexList;
        bool iLoading;

        IVirtualSnapshot<T> iSnapshot = null;
        IEnumerable<uint> iIndexList = null;

        protected DisposeHandler iDisposeHandler = null;

        public SnapshotViewModel(IModel aModel) 
            : base(aModel)
        {
            // Starts in the loading state until UpdateSnapshot delivers a non-null snapshot.
            iLoading = true;
            iIsEmpty = false;
            iHasIndexList = false;

            iDisposeHandler = new DisposeHandler();
        }

        protected override void OnInitialised()
        {
            Do.Assert(!disposed);
            base.OnInitialised();
        }

        bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns repeated Dispose calls into no-ops.
            if (disposing && !disposed)
            {
                disposed = true;
                iDisposeHandler.Dispose();
            }
        }

        public bool IsEmpty
        {
            get { return iIsEmpty; }
        }

        public bool HasIndexList
        {
            get { return iHasIndexList; }
        }

        public virtual bool Loading
        {
            get { return iLoading; }
        }

        public virtual IVirtualSnapshot<T> Snapshot
        {
            get { return iSnapshot; }
        }

        public virtual IEnumerable<uint> IndexList
        {
            get { return iIndexList; }
        }

        protected ISnapshotReader<T> CreateReader()
        {
            // Same reader, but with a cleanup action that does nothing for each item.
            return CreateReader(i => { });
        }

        protected ISnapshotReader<T> CreateReader(Action<T> aActionCleanup)
        {
            // The reader calls back into UpdateSnapshot and CreateDefaultItem. An error reaches
            // ErrorCallback only if one is set when the error occurs; otherwise it is dropped.
            return new SnapshotReader<T>(
                iModel.WatchableThread,
                iModel.Log,
                SnapshotPageSize,
                UpdateSnapshot,
                CreateDefaultItem,
                aActionCleanup,
                ex => ErrorCallback?.Invoke(ex)
            );
        }

        /// <summary>
        /// Subclasses can only set this; it is read only inside the reader's error lambda.
        /// </summary>
        protected Action<Exception> ErrorCallback
        {
            private get;
            set;
        }

        const uint kDefaultPageSize = 100;
        protected virtual uint SnapshotPageSize { get { return kDefaultPageSize; } }

        /// <summary>
        /// Subclasses that create a reader are expected to override this; the base asserts and
        /// returns default.
        /// </summary>
        protected virtual T CreateDefaultItem()
        {
            Do.Assert(false);
            return default(T);
        }

        protected virtual void UpdateSnapshot(VirtualSnapshot<T> aSnapshot, IEnumerable<uint> aAlphaMap)
        {
            // A null snapshot means still loading, and IsEmpty stays false then because emptiness
            // is only known once a snapshot arrives.
            iLoading = aSnapshot == null;
            iIndexList = ConvertToIndexList(aSnapshot, aAlphaMap);
            iSnapshot = aSnapshot;
            iIsEmpty = aSnapshot != null && aSnapshot.Count == 0;
            // With an alpha map, 20 items gives false and 21 gives true; IndexList itself is set
            // either way.
            iHasIndexList = iIndexList != null && ((IEnumerable<T>)aSnapshot).Count() > kNumItemsToShowIndexList;

            if (aSnapshot != null && ((IEnumerable<T>)aSnapshot).Count() <= kNumItemsToShowIndexList && iIndexList != null)
            {
                iModel.Log.Write($"Available AlphaMap is hidden because snapshot count of {((IEnumerable<T>)aSnapshot).Count()} <= minimum threshold of {kNumItemsToShowIndexList}");
            }

            // Raised after all fields are updated, so a binding that reacts to one property
            // already sees consistent values in the others.
            RaisePropertyChanged(() => Loading);
            RaisePropertyChanged(() => IndexList);
            RaisePropertyChanged(() => Snapshot);
            RaisePropertyChanged(() => IsEmpty);
            RaisePropertyChanged(() => HasIndexList);
        }

        private IEnumerable<uint> ConvertToIndexList(VirtualSnapshot<T> aSnapshot, IEnumerable<uint> aAlphaMap)
        {
            if (aSnapshot == null || aAlphaMap == null)
            {
                return null;
            }

            uint count = 0;
            int snapshotCount = ((IEnumerable<T>)aSnapshot).Count();

            var indexList = new List<uint>();

            // Each alpha map value is a group size, and the list records where each group starts.
            // For example, sizes [3, 2, 0] over 5 items give [0, 3, 4]: the trailing empty group
            // would start at 5 and is clamped to 4.
            foreach (uint val in aAlphaMap)
            {
                // The snapshotCount > 0 guard keeps count - 1 from wrapping around the uint when
                // the snapshot is empty.
                if (snapshotCount > 0 && count == snapshotCount)
                {
                    //The index position for an empty AlphaRow is off the list by 1. UI would attempt to index off the end of 
                    // the snapshot instead of pointing to the last item of the last AlphaRow
                    // This then sets the index to the last item of the AlphaRow
                    indexList.Add(count - 1);
                }
                else
                {
                    indexList.Add(count);
                }
                count += val;
            }

            return indexList;
        }
    }
}
