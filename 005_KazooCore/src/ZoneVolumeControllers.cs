/*
 * Maintains the set of volume controllers that make up a room's zone volume and publishes it
 * through Volumes. Three nested watchers drive it: the room's zone sender, whether that sender has
 * listeners, and the listener list. When an outer watcher fires, the inner watchers are disposed
 * and the set is cleared before it is rebuilt. With no sender, or a sender with no listeners, the
 * set holds only the room's controller. With listeners, it holds the sender's controller, the
 * room's and one per listener. ZoneVolumesWatcher owns the controllers, disposes them on Clear and
 * publishes only those that can currently take part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class ZoneVolumeControllers : IDisposable
    {
        private readonly ZoneVolumesWatcher zoneVolumesWatcher;
        private readonly IDisposable senderWatcher;
        private IDisposable hasListenersWatcher;
        private IDisposable listenersWatcher;

        public ZoneVolumeControllers(IWatchableThread thread, IStandardRoom room)
        {
            zoneVolumesWatcher = new ZoneVolumesWatcher(thread);

            senderWatcher = room.ZoneSender.CreateWatcher(zs =>
            {
                // Inner watchers for the previous sender are disposed first, so their callbacks
                // stop before the set is rebuilt.
                listenersWatcher?.Dispose();
                listenersWatcher = null;
                hasListenersWatcher?.Dispose();
                hasListenersWatcher = null;

                zoneVolumesWatcher.Clear();

                if (zs.Sender != null)
                {
                    hasListenersWatcher = zs.HasListeners.CreateWatcher(
                        hasListeners =>
                        {
                            listenersWatcher?.Dispose();
                            listenersWatcher = null;

                            zoneVolumesWatcher.Clear();

                            if (hasListeners)
                            {
                                listenersWatcher = zs.Listeners.CreateWatcher(
                                    l =>
                                    {
                                        // Any change to the listener list rebuilds every
                                        // controller and disposes the old ones, rather than adding
                                        // only new listeners.
                                        zoneVolumesWatcher.Clear();
                                        zoneVolumesWatcher.Add(zs.CreateVolumeController());
                                        zoneVolumesWatcher.Add(room.CreateVolumeController());
                                        foreach (var listener in l)
                                        {
                                            zoneVolumesWatcher.Add(listener.CreateVolumeController());
                                        }
                                    });
                            }
                            else
                            {
                                zoneVolumesWatcher.Add(room.CreateVolumeController());
                            }
                        });
                }
                else
                {
                    zoneVolumesWatcher.Add(room.CreateVolumeController());
                }
            });
        }

        public void Dispose()
        {
            // Disposes from inner to outer watchers, then the controllers; the null checks cover
            // inner watchers that were never created.
            listenersWatcher?.Dispose();
            listenersWatcher = null;
            hasListenersWatcher?.Dispose();
            hasListenersWatcher = null;
            senderWatcher.Dispose();
            zoneVolumesWatcher.Dispose();
        }

        public IWatchable<IEnumerable<IVolumeController>> Volumes => zoneVolumesWatcher.Volumes;

        private class ZoneVolumesWatcher : IDisposable
        {
            private readonly List<IVolumeController> volumes;
            private readonly Watchable<IEnumerable<IVolumeController>> watchableVolumes;
            private readonly CompositeDisposable compositeDisposable;

            public ZoneVolumesWatcher(IWatchableThread thread)
            {
                volumes = new List<IVolumeController>();
                // Starts empty, so observers see no controllers before the first Add.
                watchableVolumes = new Watchable<IEnumerable<IVolumeController>>(thread, "volumes", Enumerable.Empty<IVolumeController>());
                compositeDisposable = new CompositeDisposable();
            }


            public IWatchable<IEnumerable<IVolumeController>> Volumes => watchableVolumes;

            public void Add(IVolumeController volumeController)
            {
                volumes.Add(volumeController);

                // Any change in one controller's participation flag recomputes the published array
                // from all held controllers. Example: of three controllers, if only the second
                // cannot take part, the array holds the first and third.
                compositeDisposable.Add(volumeController.CanParticipateInZoneVolume.CreateWatcher(available =>
                {
                    // ToArray takes a snapshot, so later changes to the volumes list do not alter
                    // the published value.
                    var availableVolumes = volumes
                        .Where(v => v.CanParticipateInZoneVolume.Value)
                        .ToArray();

                    watchableVolumes.Update(availableVolumes);
                }));
            }

            public void Clear()
            {
                // Publishes an empty set and stops the participation watchers before the
                // controllers are disposed and dropped.
                watchableVolumes.Update(Enumerable.Empty<IVolumeController>());
                compositeDisposable.Clear();
                foreach (var volume in volumes)
                {
                    volume.Dispose();
                }

                volumes.Clear();
            }

            protected virtual void Dispose(bool disposing)
            {
                // Only managed cleanup happens here; nothing runs when disposing is false.
                if (disposing)
                {
                    Clear();
                    watchableVolumes.Dispose();
                    compositeDisposable.Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
