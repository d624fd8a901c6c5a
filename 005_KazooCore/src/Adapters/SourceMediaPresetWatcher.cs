using System;
using CyreTro.Os.App;

namespace Kazoo.Core.Adapters
{
    /// <summary>
    /// Monitors a source and its corresponding group companion (if present).
    /// This allows us to represent the selection or unselection of the source as a single
    /// 'preset', as well as provide access to the combined details.
    /// </summary>
    public class SourceMediaPresetWatcher : IDisposable
    {
        private readonly ITopologySource source;
        private readonly IDisposable groupWatcher;
        private readonly Watchable<IMediaPreset> watchablePreset;

        public SourceMediaPresetWatcher(IWatchableThread thread, ITopologySource source)
        {
            // Kept so each group-source change can be compared against this source.
            this.source = source;

            //Start with non-selected source
            watchablePreset = new Watchable<IMediaPreset>(thread, $"{nameof(SourceMediaPresetWatcher)}.{nameof(Preset)}", new SourceMediaPresetAdapter(source, false, false));
            
            //Watch the group source for changes that indicated that the source was selected or no longer in play
            groupWatcher = source.Group.GroupSource.CreateWatcher(s =>
            {
                // Both flags take the same value: the preset counts as selected only while the
                // group's current source is this source.
                watchablePreset.Update(new SourceMediaPresetAdapter(
                    source,
                    s == source,
                    s == source));
            });
        }

        public IWatchable<IMediaPreset> Preset => watchablePreset;

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The group watcher is disposed first so its callback cannot update the watchable
                // after it is disposed.
                groupWatcher.Dispose();
                watchablePreset.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
