/*
 * Builds a room's transport, info, time and volume views as watchables on the room's thread. Each
 * class watches the room's source or groups and picks a device. For that device it makes a service
 * proxy through DeviceProxy, copying the proxy's values into its own watchables. The second
 * callback given to DeviceProxy drops those watchers and, in most classes, resets the values to
 * their disabled defaults. An Active or HasVolume flag tells consumers whether the values come
 * from a live service. Dispose drops the watchers that feed the watchables before the watchables
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// These hold the defaults of false and "Stopped" until a transport controller writes into them
    /// through the shared instance.
    /// </summary>
    internal class WatchableTransportState : IWatchableTransportState, IDisposable
    {
        public WatchableTransportState(IWatchableThread aThread)
        {
            Repeat = new Watchable<bool>(aThread, "Repeat", false);
            Shuffle = new Watchable<bool>(aThread, "Shuffle", false);
            CanPause = new Watchable<bool>(aThread, "CanPause", false);
            CanSeek = new Watchable<bool>(aThread, "CanSeek", false);
            CanNext = new Watchable<bool>(aThread, "CanNext", false);
            CanPrev = new Watchable<bool>(aThread, "CanPrev", false);
            HasPlayMode = new Watchable<bool>(aThread, "HasPlayMode", false);
            HasTransportControl = new Watchable<bool>(aThread, "HasTransportControl", false);
            TransportState = new Watchable<string>(aThread, "TransportState", "Stopped");
        }

        public Watchable<bool> Repeat { get; }
        public Watchable<bool> Shuffle { get; }
        public Watchable<bool> CanPause { get; }
        public Watchable<bool> CanSeek { get; }
        public Watchable<bool> CanNext { get; }
        public Watchable<bool> CanPrev { get; }
        public Watchable<bool> HasPlayMode { get; }
        public Watchable<bool> HasTransportControl { get; }
        public Watchable<string> TransportState { get; }

        public void Dispose()
        {
            // TransportState has a different type, so it cannot share this array and is disposed
            // on its own.
            foreach (var w in new[] { Repeat, Shuffle, CanPause, CanSeek, CanNext, CanPrev, HasPlayMode, HasTransportControl })
            {
                w.Dispose();
            }
            TransportState.Dispose();
        }
    }

    /// <summary>
    /// Transport of the room's current source: through the group's transport service where it has
    /// one, else through the source's own service. For a playlist, also the track after the current one.
    /// </summary>
    internal class StandardRoomController : IStandardRoomController
    {
        private readonly StandardRoom iRoom;
        private readonly WatchableTransportState iState;
        private readonly Watchable<bool> iActive;
        private readonly Watchable<bool> iHasInfoNext;
        private readonly Watchable<IInfoMetadata> iInfoNext;
        private readonly IDisposable iSourceWatcher;
        private ITransportController iTransport;
        private DeviceProxy<ITopologySource, IProxyPlaylist> iPlaylist;
        private IDisposable iNextWatcher;

        public StandardRoomController(StandardRoom aRoom)
        {
            iRoom = aRoom;
            iState = new WatchableTransportState(aRoom.Thread);
            iActive = new Watchable<bool>(aRoom.Thread, "Active", false);
            iHasInfoNext = new Watchable<bool>(aRoom.Thread, "HasInfoNext", false);
            iInfoNext = new Watchable<IInfoMetadata>(aRoom.Thread, "InfoNext", new InfoMetadata(false, null));
            // The callback runs at once with the current source and again on each change.
            iSourceWatcher = aRoom.Source.CreateWatcher(source =>
            {
                // The old transport and playlist proxy are torn down first, so at most one of each
                // exists.
                DisposeSource();
                if (source != null)
                {
                    // A group transport service is used when the factory accepts the group.
                    // Otherwise the source's own service is used, and both write into the same
                    // iState.
                    iTransport = TransportControllerFactory.CanCreateGroup(source.Group)
                        ? TransportControllerFactory.Create(source.Group, iState, aRoom.Log)
                        : TransportControllerFactory.Create(source, iState, aRoom.Log);
                    if (source.IsPlaylistSource())
                    {
                        // The playlist proxy follows the room's source device. When it goes, the
                        // next-track watchers are dropped and HasInfoNext turns false, while
                        // InfoNext keeps its last value.
                        iPlaylist = new DeviceProxy<ITopologySource, IProxyPlaylist>(aRoom.Source, s => s.Device, WatchNext, () =>
                        {
                            iNextWatcher.Dispose();
                            iHasInfoNext.Update(false);
                        });
                    }
                }
                // Active is updated after the new controllers exist, so a watcher reacting to it
                // finds iTransport set.
                iActive.Update(source != null);
            });
        }

        private void WatchNext(IProxyPlaylist aPlaylist)
        {
            // The watchers call refresh as they are created; it runs only once both are there.
            var opened = false;
            Action refresh = () =>
            {
                if (!opened)
                {
                    return;
                }
                var ids = aPlaylist.IdArray.Value.ToList();
                var index = ids.IndexOf(aPlaylist.Id.Value);
                // For example, with ids [7,9,12] and current id 9, the index is 1 and 12 is read.
                // With current id 12 there is no next track, and an id not in the list gives -1
                // and also no next track.
                var hasNext = index >= 0 && index + 1 < ids.Count;
                if (hasNext)
                {
                    // The reply is handled back on the room thread. It is used only if the read
                    // succeeded and this proxy is still the current one, so a late reply for an
                    // earlier playlist is dropped.
                    aPlaylist.ReadList(new[] { ids[index + 1] }).ContinueWith(t => iRoom.Thread.Schedule(() =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion && iPlaylist != null && iPlaylist.Proxy == aPlaylist && t.Result.First() != null)
                        {
                            iInfoNext.Update(new InfoMetadata(true, t.Result.First()));
                        }
                    }));
                }
                // HasInfoNext is set at once, so InfoNext may show the previous next track until
                // the read completes.
                iHasInfoNext.Update(hasNext);
            };
            var idWatcher = aPlaylist.Id.CreateWatcher(id => refresh());
            var idArrayWatcher = aPlaylist.IdArray.CreateWatcher(ids => refresh());
            iNextWatcher = new CompositeDisposable(idWatcher, idArrayWatcher);
            // Each CreateWatcher call above triggers refresh once. Those calls are skipped, and
            // this single call reads the ids after both watchers exist.
            opened = true;
            refresh();
        }

        private void DisposeSource()
        {
            iTransport?.Dispose();
            iTransport = null;
            iPlaylist?.Dispose();
            iPlaylist = null;
        }

        public IWatchable<bool> Active { get { return iActive; } }
        public IWatchable<bool> HasSourceControl { get { return iState.HasTransportControl; } }
        public IWatchable<bool> HasPlayMode { get { return iState.HasPlayMode; } }
        public IWatchable<bool> CanPause { get { return iState.CanPause; } }
        /// <summary>
        /// Stop is offered whenever there is transport control at all.
        /// </summary>
        public IWatchable<bool> CanStop { get { return iState.HasTransportControl; } }
        public IWatchable<bool> CanSeek { get { return iState.CanSeek; } }
        public IWatchable<bool> CanNext { get { return iState.CanNext; } }
        public IWatchable<bool> CanPrev { get { return iState.CanPrev; } }
        public IWatchable<bool> Shuffle { get { return iState.Shuffle; } }
        public IWatchable<bool> Repeat { get { return iState.Repeat; } }
        public IWatchable<string> TransportState { get { return iState.TransportState; } }
        public IWatchable<bool> HasInfoNext { get { return iHasInfoNext; } }
        public IWatchable<IInfoMetadata> InfoNext { get { return iInfoNext; } }

        /// <summary>
        /// iTransport is null while there is no source, so these should be called only while Active
        /// is true.
        /// </summary>
        public void Play() { iTransport.Play(); }
        public void Pause() { iTransport.Pause(); }
        public void Stop() { iTransport.Stop(); }
        public void Previous() { iTransport.Previous(); }
        public void Next() { iTransport.Next(); }
        public void Seek(uint aSeconds) { iTransport.Seek(aSeconds); }
        public void SeekRelative(int aSeconds) { iTransport.SeekRelative(aSeconds); }
        public void SetRepeat(bool aValue) { iTransport.SetRepeat(aValue); }
        public void SetShuffle(bool aValue) { iTransport.SetShuffle(aValue); }

        public void Dispose()
        {
            // The source watcher goes first, so no new transport is built during teardown.
            iSourceWatcher.Dispose();
            DisposeSource();
            iState.Dispose();
            iActive.Dispose();
            iHasInfoNext.Dispose();
            iInfoNext.Dispose();
        }
    }

    /// <summary>
    /// What the room plays: the channel is its source; metadata, metatext and details come from
    /// the info service of that source's product, and are disabled until it is there.
    /// </summary>
    internal class StandardRoomInfo : IStandardRoomInfo
    {
        private readonly Watchable<bool> iActive;
        private readonly Watchable<IInfoChannel> iChannel;
        private readonly Watchable<IInfoMetadata> iMetadata;
        private readonly Watchable<IInfoMetatext> iMetatext;
        private readonly Watchable<IInfoDetails> iDetails;
        private readonly IDisposable iSourceWatcher;
        private readonly DeviceProxy<ITopologySource, IProxyInfo> iInfo;
        private IDisposable iInfoWatchers;

        public StandardRoomInfo(StandardRoom aRoom)
        {
            var thread = aRoom.Thread;
            iActive = new Watchable<bool>(thread, "Active", false);
            // Until a source exists, the channel is disabled with empty name and type.
            iChannel = new Watchable<IInfoChannel>(thread, "Channel", new InfoChannel(false, string.Empty, string.Empty));
            iMetadata = new Watchable<IInfoMetadata>(thread, "Metadata", new InfoMetadata(false, null));
            iMetatext = new Watchable<IInfoMetatext>(thread, "Metatext", new InfoMetatext(false, null));
            iDetails = new Watchable<IInfoDetails>(thread, "Details", new InfoDetails(false, 0, 0, 0, 0, false, string.Empty));
            iSourceWatcher = aRoom.Source.CreateWatcher(s =>
                iChannel.Update(s == null ? new InfoChannel(false, string.Empty, string.Empty) : new InfoChannel(true, s.Name, s.Type)));
            // A proxy is made only when the source's group has the "Info" attribute. Otherwise the
            // selector yields null.
            iInfo = new DeviceProxy<ITopologySource, IProxyInfo>(aRoom.Source, s => s != null && s.Group.Attributes.Contains("Info") ? s.Device : null, info =>
            {
                var metadata = info.Metadata.CreateWatcher(v => iMetadata.Update(v));
                var metatext = info.Metatext.CreateWatcher(v => iMetatext.Update(v));
                var details = info.Details.CreateWatcher(v => iDetails.Update(v));
                iInfoWatchers = new CompositeDisposable(metadata, metatext, details);
                // Active turns true after the three watchers have copied the first values in.
                iActive.Update(true);
            }, () =>
            {
                // Active turns false before the values return to their disabled defaults.
                iActive.Update(false);
                iInfoWatchers.Dispose();
                iMetadata.Update(new InfoMetadata(false, null));
                iMetatext.Update(new InfoMetatext(false, null));
                iDetails.Update(new InfoDetails(false, 0, 0, 0, 0, false, string.Empty));
            });
        }

        public IWatchable<bool> Active { get { return iActive; } }
        public IWatchable<IInfoChannel> Channel { get { return iChannel; } }
        public IWatchable<IInfoMetadata> Metadata { get { return iMetadata; } }
        public IWatchable<IInfoMetatext> Metatext { get { return iMetatext; } }
        public IWatchable<IInfoDetails> Details { get { return iDetails; } }

        public void Dispose()
        {
            iSourceWatcher.Dispose();
            iInfo.Dispose();
            iActive.Dispose();
            iChannel.Dispose();
            iMetadata.Dispose();
            iMetatext.Dispose();
            iDetails.Dispose();
        }
    }

    /// <summary>
    /// Seconds into and duration of what the room plays, from the time service of its source's product.
    /// </summary>
    internal class StandardRoomTime : IStandardRoomTime
    {
        private readonly Watchable<bool> iActive;
        private readonly Watchable<uint> iSeconds;
        private readonly Watchable<uint> iDuration;
        private readonly DeviceProxy<ITopologySource, IProxyTime> iTime;
        private IDisposable iTimeWatchers;

        public StandardRoomTime(StandardRoom aRoom)
        {
            iActive = new Watchable<bool>(aRoom.Thread, "Active", false);
            iSeconds = new Watchable<uint>(aRoom.Thread, "Seconds", 0);
            iDuration = new Watchable<uint>(aRoom.Thread, "Duration", 0);
            // Only a group with the "Time" attribute gives a time proxy.
            iTime = new DeviceProxy<ITopologySource, IProxyTime>(aRoom.Source, s => s != null && s.Group.Attributes.Contains("Time") ? s.Device : null, time =>
            {
                var seconds = time.Seconds.CreateWatcher(v => iSeconds.Update(v));
                var duration = time.Duration.CreateWatcher(v => iDuration.Update(v));
                iTimeWatchers = new CompositeDisposable(seconds, duration);
                iActive.Update(true);
            }, () =>
            {
                iActive.Update(false);
                iTimeWatchers.Dispose();
                iSeconds.Update(0);
                // Seconds and duration return to 0 when the service goes.
                iDuration.Update(0);
            });
        }

        public IWatchable<bool> Active { get { return iActive; } }
        public IWatchable<uint> Seconds { get { return iSeconds; } }
        public IWatchable<uint> Duration { get { return iDuration; } }

        public void Dispose()
        {
            iTime.Dispose();
            iActive.Dispose();
            iSeconds.Dispose();
            iDuration.Dispose();
        }
    }

    /// <summary>
    /// The volume of one room: that of its first product with a volume service.
    /// </summary>
    internal class RoomVolumeController : IVolumeController
    {
        private readonly Watchable<bool> iHasVolume;
        private readonly Watchable<bool> iMute;
        private readonly Watchable<uint> iVolume;
        private readonly Watchable<uint> iVolumeLimit;
        private readonly DeviceProxy<IEnumerable<ITopologyGroup>, IProxyVolume> iProxy;
        private IDisposable iWatchers;

        public RoomVolumeController(StandardRoom aRoom)
        {
            Id = aRoom.Id;
            Name = aRoom.Name;
            iHasVolume = new Watchable<bool>(aRoom.Thread, "HasVolume", false);
            iMute = new Watchable<bool>(aRoom.Thread, "Mute", false);
            iVolume = new Watchable<uint>(aRoom.Thread, "Volume", 0);
            iVolumeLimit = new Watchable<uint>(aRoom.Thread, "VolumeLimit", 0);
            iProxy = new DeviceProxy<IEnumerable<ITopologyGroup>, IProxyVolume>(aRoom.Groups,
                groups => groups.Where(g => g.Attributes.Contains("Volume")).Select(g => g.Device).FirstOrDefault(), proxy =>
            {
                var mute = proxy.Mute.CreateWatcher(v => iMute.Update(v));
                var volume = proxy.Volume.CreateWatcher(v => iVolume.Update(v));
                var limit = proxy.VolumeLimit.CreateWatcher(v => iVolumeLimit.Update(v));
                iWatchers = new CompositeDisposable(mute, volume, limit);
                iHasVolume.Update(true);
            }, () =>
            {
                // Mute, volume and limit keep their last values; only HasVolume marks them as
                // stale.
                iHasVolume.Update(false);
                iWatchers.Dispose();
            });
        }

        public string Id { get; }
        public string Name { get; }
        public IWatchable<bool> HasVolume { get { return iHasVolume; } }
        public IWatchable<bool> Mute { get { return iMute; } }
        public IWatchable<uint> Volume { get { return iVolume; } }
        public IWatchable<uint> VolumeLimit { get { return iVolumeLimit; } }
        /// <summary>
        /// A room joins zone volume exactly when it has a volume service.
        /// </summary>
        public IWatchable<bool> CanParticipateInZoneVolume { get { return iHasVolume; } }

        /// <summary>
        /// With no proxy, these commands do nothing.
        /// </summary>
        public void SetMute(bool aValue) { iProxy.Proxy?.SetMute(aValue); }
        public void SetVolume(uint aValue) { iProxy.Proxy?.SetVolume(aValue); }
        public void VolumeInc() { iProxy.Proxy?.VolumeInc(); }
        public void VolumeDec() { iProxy.Proxy?.VolumeDec(); }

        public void Dispose()
        {
            iProxy.Dispose();
            iHasVolume.Dispose();
            iMute.Dispose();
            iVolume.Dispose();
            iVolumeLimit.Dispose();
        }
    }

    /// <summary>
    /// The volume of a zone: it shows the sending room's volume, and each change goes to that room
    /// and to every listener that can take part.
    /// </summary>
    internal class ZoneVolumeController : IVolumeController
    {
        private readonly RoomVolumeController iMaster;
        private readonly Dictionary<IStandardRoom, IVolumeController> iListeners = new Dictionary<IStandardRoom, IVolumeController>();
        private readonly IDisposable iListenersWatcher;

        public ZoneVolumeController(StandardRoom aRoom)
        {
            iMaster = new RoomVolumeController(aRoom);
            // The map follows the listener set. For example, {A,B} becoming {B,C} disposes A's
            // controller, keeps B's and creates one for C.
            iListenersWatcher = aRoom.Listeners.CreateWatcher(rooms =>
            {
                // ToArray copies the keys first, because the loop changes the dictionary.
                foreach (var gone in iListeners.Keys.Except(rooms).ToArray())
                {
                    iListeners[gone].Dispose();
                    iListeners.Remove(gone);
                }
                foreach (var room in rooms.Except(iListeners.Keys).ToArray())
                {
                    iListeners.Add(room, room.CreateVolumeController());
                }
            });
        }

        public string Id { get { return iMaster.Id; } }
        public string Name { get { return iMaster.Name; } }
        public IWatchable<bool> HasVolume { get { return iMaster.HasVolume; } }
        public IWatchable<bool> Mute { get { return iMaster.Mute; } }
        public IWatchable<uint> Volume { get { return iMaster.Volume; } }
        public IWatchable<uint> VolumeLimit { get { return iMaster.VolumeLimit; } }
        public IWatchable<bool> CanParticipateInZoneVolume { get { return iMaster.CanParticipateInZoneVolume; } }

        private void All(Action<IVolumeController> aAction)
        {
            aAction(iMaster);
            // The master is always sent the command. A listener is sent it only if it can take
            // part at that moment.
            foreach (var controller in iListeners.Values.Where(c => c.CanParticipateInZoneVolume.Value))
            {
                aAction(controller);
            }
        }

        public void SetMute(bool aValue) { All(c => c.SetMute(aValue)); }
        public void SetVolume(uint aValue) { All(c => c.SetVolume(aValue)); }
        public void VolumeInc() { All(c => c.VolumeInc()); }
        public void VolumeDec() { All(c => c.VolumeDec()); }

        public void Dispose()
        {
            // The watcher is disposed first, so the map does not change while its controllers are
            // disposed.
            iListenersWatcher.Dispose();
            foreach (var controller in iListeners.Values)
            {
                controller.Dispose();
            }
            iMaster.Dispose();
        }
    }

    /// <summary>
    /// Transport through the group's transport service, whatever source is playing.
    /// </summary>
    internal class TransportControllerTransportService : TransportController
    {
        private readonly ITopologyGroup iGroup;
        private IProxyTransport iProxy;
        private IDisposable iWatchers;

        public TransportControllerTransportService(ITopologyGroup aGroup, IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aState, aLog)
        {
            iGroup = aGroup;
            Subscribe();
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // The proxy arrives later, through the callback, and the token passed along can cancel
            // its creation. The callback copies every transport value into the shared state before
            // marking play mode and transport control available.
            iGroup.Device.Create<IProxyTransport>(transport =>
            {
                // Do.Assert only logs, so the callback still goes on after disposal.
                Do.Assert(!iDisposed, "disposed in callback");
                iProxy = transport;
                iWatchers = new CompositeDisposable(
                    transport.TransportState.CreateWatcher(v => iState.TransportState.Update(v)),
                    transport.CanPause.CreateWatcher(v => iState.CanPause.Update(v)),
                    transport.CanSeek.CreateWatcher(v => iState.CanSeek.Update(v)),
                    transport.CanSkipNext.CreateWatcher(v => iState.CanNext.Update(v)),
                    transport.CanSkipPrevious.CreateWatcher(v => iState.CanPrev.Update(v)),
                    transport.Shuffle.CreateWatcher(v => iState.Shuffle.Update(v)),
                    transport.Repeat.CreateWatcher(v => iState.Repeat.Update(v)));
                iState.HasPlayMode.Update(true);
                iState.HasTransportControl.Update(true);
            }, cancellationTokenSource.Token);
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // iProxy is null if the callback never ran, and then there is nothing to release.
            if (iProxy != null)
            {
                iWatchers.Dispose();
                iProxy.Dispose();
                iProxy = null;
            }
        }

        /// <summary>
        /// iProxy is null until the proxy has arrived, so these commands depend on
        /// HasTransportControl being true.
        /// </summary>
        public override void Play() { iProxy.Play(); }
        public override void Pause() { iProxy.Pause(); }
        public override void Stop() { iProxy.Stop(); }
        public override void Previous() { iProxy.SkipPrevious(); }
        public override void Next() { iProxy.SkipNext(); }
        public override void Seek(uint aSeconds) { iProxy.SeekSecondAbsolute(aSeconds); }
        public override void SeekRelative(int aSeconds) { iProxy.SeekSecondRelative(aSeconds); }
        public override void SetRepeat(bool aValue) { iProxy.SetRepeat(aValue); }
        public override void SetShuffle(bool aValue) { iProxy.SetShuffle(aValue); }
    }
}
