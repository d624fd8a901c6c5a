/*
 * Turns the preset lists coming from a set of topology sources into a watchable snapshot that
 * readers can page through. The constructor publishes an empty snapshot at once, then schedules
 * the subscription on the watchable thread. Each new preset list replaces the published snapshot
 * with a new wrapper. Dispose sets a flag, so a scheduled subscription that has not yet run is
 * skipped, and then releases the subscription, the observable and the watchable.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace Kazoo.Core.Adapters
{
    internal class SourcePresetsSnapshotAdapter : IDisposable
    {
        private class PresetWatchableFragment : IWatchableFragment<IMediaPreset>
        {
            public PresetWatchableFragment(uint index, IEnumerable<IMediaPreset> presets)
            {
                Data = presets;
                Index = index;
            }

            public IEnumerable<IMediaPreset> Data
            {
                get;
                private set;
            }

            public uint Index
            {
                get;
                private set;
            }
        }

        private class PresetsWatchableSnapshot : IWatchableSnapshot<IMediaPreset>
        {
            private readonly IEnumerable<IMediaPreset> presets;

            public PresetsWatchableSnapshot(IEnumerable<IMediaPreset> presets)
            {
                this.presets = presets;
            }

            public IEnumerable<uint> Alpha
            {
                get { return null; }
            }

            public uint Total
            {
                // Counts by enumerating the whole wrapped sequence on every call.
                get { return (uint)presets.Count(); }
            }

            public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<IMediaPreset>> aCallback)
            {
                // The callback runs synchronously with the requested slice: for five presets,
                // index 3 and count 2 give presets 3 and 4, while an index past the end gives an
                // empty fragment that still carries the requested index.
                aCallback(new PresetWatchableFragment(aIndex, presets.Skip((int)aIndex).Take((int)aCount)));
            }
        }

        readonly Watchable<IWatchableSnapshot<IMediaPreset>> watchableSnapshot;

        public IWatchable<IWatchableSnapshot<IMediaPreset>> Snapshot => watchableSnapshot;

        readonly ObservableSourceMediaPresets observable;

        IDisposable subscription;
        bool disposed = false;

        public SourcePresetsSnapshotAdapter(IWatchableThread thread, IWatchable<IEnumerable<ITopologySource>> sources)
        {
            watchableSnapshot = new Watchable<IWatchableSnapshot<IMediaPreset>>(thread, "WatchableSnapshotSourceAdapter", new PresetsWatchableSnapshot(Enumerable.Empty<IMediaPreset>()));

            observable = new ObservableSourceMediaPresets(thread, sources);

            thread.Schedule(() =>
            {
                // Guards the case where Dispose ran between scheduling and execution, so no
                // subscription is created after teardown.
                if (!disposed)
                {
                    subscription = observable.Presets.Subscribe(presets =>
                    {
                        watchableSnapshot.Update(new PresetsWatchableSnapshot(presets));
                    });
                }
            });
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                disposed = true;

                // The subscription stays null until the scheduled work has run, hence the
                // null-conditional call.
                subscription?.Dispose();
                observable.Dispose();
                watchableSnapshot.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true /* disposing */);
            GC.SuppressFinalize(this);
        }
    }
}
