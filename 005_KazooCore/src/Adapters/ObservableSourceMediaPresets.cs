using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CyreTro.Os.App;

namespace Kazoo.Core.Adapters
{
    /// <summary>
    /// Monitors sources and their group counterparts, mapping these into SourceMediaPresetWatchers.
    /// 
    /// This allows us to detect selection of both the regular source and its group counterpart, and
    /// present them as a single 'preset' to our clients.
    /// </summary>
    internal class ObservableSourceMediaPresets : IDisposable
    {
        private readonly IDisposable watcherSources;
        private readonly BehaviorSubject<IEnumerable<IMediaPreset>> presets;

        public ObservableSourceMediaPresets(IWatchableThread thread, IWatchable<IEnumerable<ITopologySource>> sources)
        {
            // BehaviorSubject gives each new subscriber the latest preset list at once, starting
            // empty.
            presets = new BehaviorSubject<IEnumerable<IMediaPreset>>(Enumerable.Empty<IMediaPreset>());
            // Every new source list builds one watcher per source, and Observable.Using disposes
            // each watcher when its subscription ends. Switch drops the previous list's
            // subscriptions, so stale watchers are released.
            watcherSources = sources.ToObservable()
                .Select(srcs => srcs.Select(source => Observable.Using(
                        resourceFactory: () => new SourceMediaPresetWatcher(thread, source),
                        observableFactory: (src) => src.Preset.ToObservable()))
                )
                .Select(srcs => srcs.CombineLatest())
                .Select(srcs => srcs.StartWith(Enumerable.Empty<IMediaPreset>()))
                .Switch()
                .Subscribe(srcs => presets.OnNext(srcs));
        }

        public IObservable<IEnumerable<IMediaPreset>> Presets => presets;

        #region IDisposable Support

        private bool disposed = false; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;

                // The pipeline is disposed before the subject so nothing calls OnNext on a
                // disposed subject.
                watcherSources.Dispose();
                presets.Dispose();
            }
        }

        #endregion
    }
}
