/*
 * Turns a room's sources and groups into watchable state for each kind of content it can play:
 * external inputs, radio, Spotify, the play queue and pins. StandardRoomWatcher watches the room's
 * Sources and passes each value to a virtual OnSources, which every kind overrides to update its
 * own watchables and its Enabled flag. The kinds that need a service derive from
 * StandardRoomWatcherProxy: they pick a device, a DeviceProxy turns it into a service proxy, Open
 * starts watching that proxy and Enabled turns on, and when the proxy goes Enabled turns off
 * before Close resets state. Each concrete constructor must create its watchables before it calls
 * Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using CyreTro.Os.App.Pins;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Follows one kind of source of a room; Enabled says whether the room has it (and, for the
    /// kinds that need a service, whether that service is there). Used on the watchable thread.
    /// </summary>
    public abstract class StandardRoomWatcher : IDisposable
    {
        protected readonly IStandardRoom iRoom;
        protected readonly ohLog.ILog iLog;
        protected readonly IWatchableThread iThread;
        /// <summary>
        /// Each watcher has its own tag manager, and the tags it puts on presets and metadata come
        /// from it.
        /// </summary>
        protected readonly ITagManager iTagManager = new TagManager();
        private readonly Watchable<bool> iEnabled;
        private IDisposable iSourcesWatcher;

        protected StandardRoomWatcher(IStandardRoom aRoom, ohLog.ILog aLog)
        {
            iRoom = aRoom;
            iLog = aLog;
            // The room's Sources watchable also serves as the thread for every watchable this
            // watcher creates.
            iThread = aRoom.Sources;
            iEnabled = new Watchable<bool>(iThread, "Enabled", false);
        }

        public IWatchable<bool> Enabled { get { return iEnabled; } }

        /// <summary>
        /// Called at the end of each concrete constructor, once its watchables exist.
        /// </summary>
        protected void Start()
        {
            // This runs in Start, not in the base constructor, because the watcher calls OnSources
            // as it is created, and the subclass fields OnSources writes to must already exist.
            iSourcesWatcher = iRoom.Sources.CreateWatcher(OnSources);
        }

        protected virtual void OnSources(IEnumerable<ITopologySource> aSources)
        {
        }

        protected void SetEnabled(bool aValue)
        {
            iEnabled.Update(aValue);
        }

        /// <summary>
        /// Skips the update when the new items equal the current ones in the same order, so
        /// watchers are not woken for an unchanged list. A lazy query is copied to a list before it
        /// is stored, so later reads of the value cannot re-evaluate the query.
        /// </summary>
        protected static void Update<T>(Watchable<IEnumerable<T>> aWatchable, IEnumerable<T> aValue)
        {
            if (!aWatchable.Value.SequenceEqual(aValue))
            {
                aWatchable.Update(aValue.ToList());
            }
        }

        /// <summary>
        /// The null check covers watchers whose constructor never calls Start, such as the pins
        /// watcher.
        /// </summary>
        public virtual void Dispose()
        {
            iSourcesWatcher?.Dispose();
            iEnabled.Dispose();
        }
    }

    /// <summary>
    /// A room's external inputs: Unconfigured are all of them, Configured the visible ones.
    /// </summary>
    public class StandardRoomWatcherExternal : StandardRoomWatcher
    {
        /// <summary>
        /// The default input types. The subclass below passes a longer list through the protected
        /// constructor.
        /// </summary>
        private static readonly string[] kInputTypes = { "Analog", "Digital", "Hdmi", "Aux" };
        private readonly IEnumerable<string> iTypes;
        private readonly Watchable<IEnumerable<ITopologySource>> iConfigured;
        private readonly Watchable<IEnumerable<ITopologySource>> iUnconfigured;

        public StandardRoomWatcherExternal(IStandardRoom aRoom, ohLog.ILog aLog)
            : this(aRoom, aLog, kInputTypes)
        {
        }

        protected StandardRoomWatcherExternal(IStandardRoom aRoom, ohLog.ILog aLog, IEnumerable<string> aTypes)
            : base(aRoom, aLog)
        {
            iTypes = aTypes;
            iConfigured = new Watchable<IEnumerable<ITopologySource>>(iThread, "Configured", new ITopologySource[0]);
            iUnconfigured = new Watchable<IEnumerable<ITopologySource>>(iThread, "Unconfigured", new ITopologySource[0]);
            Start();
        }

        public IWatchable<IEnumerable<ITopologySource>> Configured { get { return iConfigured; } }

        public IWatchable<IEnumerable<ITopologySource>> Unconfigured { get { return iUnconfigured; } }

        /// <summary>
        /// Example: the sources are Analog (visible), Hdmi (hidden) and Radio. Unconfigured becomes
        /// [Analog, Hdmi] and Configured becomes [Analog]. Enabled is true because the room has an
        /// input, even when none of its inputs is visible.
        /// </summary>
        protected override void OnSources(IEnumerable<ITopologySource> aSources)
        {
            var inputs = aSources.Where(s => iTypes.Contains(s.Type)).ToList();
            Update(iUnconfigured, inputs);
            Update(iConfigured, inputs.Where(s => s.Visible));
            SetEnabled(inputs.Any());
        }

        public override void Dispose()
        {
            base.Dispose();
            iConfigured.Dispose();
            iUnconfigured.Dispose();
        }
    }

    public class StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv : StandardRoomWatcherExternal
    {
        private static readonly string[] kTypes = { "Analog", "Digital", "Hdmi", "Aux", "Disc", "NetAux", "UpnpAv" };

        public StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv(IStandardRoom aRoom, ohLog.ILog aLog)
            : base(aRoom, aLog, kTypes)
        {
        }
    }

    /// <summary>
    /// Whether the room can play a single stream (a station): it has a visible radio source.
    /// </summary>
    public class StandardRoomWatcherSingle : StandardRoomWatcher
    {
        public StandardRoomWatcherSingle(IStandardRoom aRoom, ohLog.ILog aLog)
            : base(aRoom, aLog)
        {
            Start();
        }

        protected override void OnSources(IEnumerable<ITopologySource> aSources)
        {
            // A hidden radio source does not count.
            SetEnabled(aSources.Any(s => s.Visible && s.IsRadioSource()));
        }
    }

    /// <summary>
    /// The room's Spotify source and its name.
    /// </summary>
    public class StandardRoomWatcherSpotify : StandardRoomWatcher
    {
        private readonly Watchable<ITopologySource> iSource;
        private readonly Watchable<string> iName;

        public StandardRoomWatcherSpotify(IStandardRoom aRoom, ohLog.ILog aLog)
            : base(aRoom, aLog)
        {
            iSource = new Watchable<ITopologySource>(iThread, "Source", null);
            iName = new Watchable<string>(iThread, "Name", string.Empty);
            Start();
        }

        public IWatchable<ITopologySource> Source { get { return iSource; } }

        public IWatchable<string> Name { get { return iName; } }

        protected override void OnSources(IEnumerable<ITopologySource> aSources)
        {
            // The first visible source whose type is exactly "Spotify". A hidden one counts as no
            // source, so the name goes back to empty.
            var source = aSources.FirstOrDefault(s => s.Visible && s.Type == "Spotify");
            // Watchers hear the room is off before its source goes, and get the source before it is on.
            if (source == null)
            {
                SetEnabled(false);
            }
            iSource.Update(source);
            iName.Update(source == null ? string.Empty : source.Name);
            SetEnabled(source != null);
        }

        public override void Dispose()
        {
            base.Dispose();
            iSource.Dispose();
            iName.Dispose();
        }
    }

    /// <summary>
    /// Base of the kinds that talk to a service of the product of a room's source: Enabled once
    /// the service's proxy is there.
    /// </summary>
    public abstract class StandardRoomWatcherProxy<T> : StandardRoomWatcher where T : class, IDisposable
    {
        private readonly Watchable<IDevice> iDevice;
        private readonly DeviceProxy<IDevice, T> iProxy;
        private IDisposable iProxyWatchers;

        protected StandardRoomWatcherProxy(IStandardRoom aRoom, ohLog.ILog aLog)
            : base(aRoom, aLog)
        {
            // Subclasses change this value through SetDevice. The DeviceProxy follows it and hands
            // over a proxy of type T for the device it holds.
            iDevice = new Watchable<IDevice>(iThread, "Device", null);
            iProxy = new DeviceProxy<IDevice, T>(iDevice, d => d, p =>
            {
                // The watchers are stored before Enabled goes true, so a watcher that reacts to
                // Enabled already sees the filled state.
                iProxyWatchers = Open(p);
                SetEnabled(true);
            }, () =>
            {
                // The order reverses the open path: Enabled goes false first, then the proxy's
                // watchers stop, then the subclass resets its state in Close.
                SetEnabled(false);
                iProxyWatchers.Dispose();
                Close();
            });
        }

        protected T Proxy { get { return iProxy.Proxy; } }

        /// <summary>
        /// The device last set, whose proxy Open is given.
        /// </summary>
        protected IDevice Device { get { return iProxy.Device; } }

        protected void SetDevice(IDevice aDevice)
        {
            iDevice.Update(aDevice);
        }

        /// <summary>
        /// Watches the new proxy; the result is disposed when it goes.
        /// </summary>
        protected abstract IDisposable Open(T aProxy);

        protected abstract void Close();

        /// <summary>
        /// With no proxy, this returns a faulted task instead of throwing, so callers see the error
        /// when they await it.
        /// </summary>
        protected Task WithProxy(Func<T, Task> aAction)
        {
            var proxy = Proxy;
            return proxy == null ? Task.FromException(new InvalidOperationException("Not enabled")) : aAction(proxy);
        }

        public override void Dispose()
        {
            base.Dispose();
            iProxy.Dispose();
            iDevice.Dispose();
        }
    }

    /// <summary>
    /// The room's play queue: its tracks as presets, shuffle, repeat, the index of the track
    /// playing (-1 for none) and a writer.
    /// </summary>
    public class StandardRoomWatcherMusic : StandardRoomWatcherProxy<IProxyPlaylist>
    {
        private readonly Watchable<bool> iShuffle;
        private readonly Watchable<bool> iRepeat;
        private readonly Watchable<int> iInfoCurrentIndex;
        private readonly Watchable<IWatchableSnapshot<IMediaPreset>> iSnapshot;

        public StandardRoomWatcherMusic(IStandardRoom aRoom, ohLog.ILog aLog)
            : base(aRoom, aLog)
        {
            iShuffle = new Watchable<bool>(iThread, "Shuffle", false);
            iRepeat = new Watchable<bool>(iThread, "Repeat", false);
            iInfoCurrentIndex = new Watchable<int>(iThread, "InfoCurrentIndex", -1);
            iSnapshot = new Watchable<IWatchableSnapshot<IMediaPreset>>(iThread, "Snapshot", new NullSnapshot<IMediaPreset>());
            Start();
        }

        public IWatchable<bool> Shuffle { get { return iShuffle; } }
        public IWatchable<bool> Repeat { get { return iRepeat; } }
        public IWatchable<int> InfoCurrentIndex { get { return iInfoCurrentIndex; } }
        public IWatchable<IWatchableSnapshot<IMediaPreset>> Snapshot { get { return iSnapshot; } }
        public IStandardPlaylistWriter PlaylistWriter { get; private set; }

        protected override void OnSources(IEnumerable<ITopologySource> aSources)
        {
            // Uses the device of the first visible playlist source. Null when there is none.
            SetDevice(aSources.Where(s => s.Visible && s.IsPlaylistSource()).Select(s => s.Device).FirstOrDefault());
        }

        protected override IDisposable Open(IProxyPlaylist aProxy)
        {
            // A new writer is made for each proxy, and Close disposes it. PlaylistWriter is null
            // while there is no proxy.
            PlaylistWriter = new StandardPlaylistWriter(iTagManager, new PlaylistWriter(aProxy), iLog);
            // The watchers call refresh as they are created; it runs only once they all are there.
            var opened = false;
            Action refresh = () =>
            {
                if (!opened)
                {
                    return;
                }
                // Example: ids [7, 9, 4] with current id 9. InfoCurrentIndex becomes 1, and the
                // preset for 9 gets index 2 and is marked playing unless the transport is
                // "Stopped". IndexOf gives -1 when the current id is not queued, which matches the
                // "none" value.
                var ids = aProxy.IdArray.Value.ToList();
                var current = aProxy.Id.Value;
                // Any state other than "Stopped", a paused one included, counts as playing.
                var playing = aProxy.TransportState.Value != "Stopped";
                iInfoCurrentIndex.Update(ids.IndexOf(current));
                // A queued track's index is its track number, counted from 1.
                iSnapshot.Update(new IdArraySnapshot(iThread, ids, aProxy.ReadList,
                    (index, id, metadata) => new MediaPreset(index + 1, id, metadata, playing && id == current, aProxy.SeekId), iLog));
            };
            var watchers = new CompositeDisposable(
                aProxy.Shuffle.CreateWatcher(v => iShuffle.Update(v)),
                aProxy.Repeat.CreateWatcher(v => iRepeat.Update(v)),
                aProxy.IdArray.CreateWatcher(v => refresh()),
                aProxy.Id.CreateWatcher(v => refresh()),
                aProxy.TransportState.CreateWatcher(v => refresh()));
            // Each of the three id and transport watchers has already called refresh once, and
            // those calls were skipped. This single call builds the first snapshot from values
            // that all exist.
            opened = true;
            refresh();
            return watchers;
        }

        /// <summary>
        /// Shuffle and Repeat keep their last values here. Only the queue state and the writer are
        /// reset.
        /// </summary>
        protected override void Close()
        {
            PlaylistWriter.Dispose();
            PlaylistWriter = null;
            iInfoCurrentIndex.Update(-1);
            iSnapshot.Update(new NullSnapshot<IMediaPreset>());
        }

        public Task SetShuffle(bool aValue)
        {
            return WithProxy(p => p.SetShuffle(aValue));
        }

        public Task SetRepeat(bool aValue)
        {
            return WithProxy(p => p.SetRepeat(aValue));
        }

        public override void Dispose()
        {
            base.Dispose();
            iShuffle.Dispose();
            iRepeat.Dispose();
            iInfoCurrentIndex.Dispose();
            iSnapshot.Dispose();
        }
    }

    /// <summary>
    /// The room's radio: the source's name, the provider of its presets and the presets (filled
    /// slots only, each at its slot index).
    /// </summary>
    public class StandardRoomWatcherRadio : StandardRoomWatcherProxy<IProxyRadio>
    {
        private readonly Action<Exception> iErrorHandler;
        private readonly Watchable<string> iName;
        private readonly Watchable<string> iProviderName;
        private readonly Watchable<IWatchableSnapshot<IMediaPreset>> iSnapshot;

        /// <summary>
        /// Failures to play a preset go to aErrorHandler, or to the log when it is null.
        /// </summary>
        public StandardRoomWatcherRadio(IStandardRoom aRoom, ohLog.ILog aLog, Action<Exception> aErrorHandler)
            : base(aRoom, aLog)
        {
            // With no handler given, the failure is logged using only the exception's message.
            iErrorHandler = aErrorHandler ?? (e => aLog.Write("Radio preset failed: " + e.Message));
            iName = new Watchable<string>(iThread, "Name", string.Empty);
            iProviderName = new Watchable<string>(iThread, "ProviderName", string.Empty);
            iSnapshot = new Watchable<IWatchableSnapshot<IMediaPreset>>(iThread, "Snapshot", new NullSnapshot<IMediaPreset>());
            Start();
        }

        public IWatchable<string> Name { get { return iName; } }
        public IWatchable<string> ProviderName { get { return iProviderName; } }
        public IWatchable<IWatchableSnapshot<IMediaPreset>> Snapshot { get { return iSnapshot; } }

        protected override void OnSources(IEnumerable<ITopologySource> aSources)
        {
            var source = aSources.FirstOrDefault(s => s.Visible && s.IsRadioSource());
            // The name follows the source even though Close does not clear it.
            iName.Update(source == null ? string.Empty : source.Name);
            SetDevice(source?.Device);
        }

        protected override IDisposable Open(IProxyRadio aProxy)
        {
            // The watchers call refresh as they are created; it runs only once they all are there.
            var opened = false;
            Action refresh = () =>
            {
                if (!opened)
                {
                    return;
                }
                // Presets whose id is 0 are dropped, but each one kept remembers its slot.
                // Example: slots [0, 12, 0, 5] give filled [(12, slot 1), (5, slot 3)]. Snapshot
                // index 1 maps to preset id 5 with index 3.
                var slots = aProxy.IdArray.Value.ToList();
                var current = aProxy.Id.Value;
                var playing = aProxy.TransportState.Value != "Stopped";
                var filled = slots.Select((id, index) => new { id, index }).Where(s => s.id != 0).ToList();
                // The mode is the provider name in lower case. It is read again on every refresh,
                // which is why a provider change also calls refresh.
                var mode = aProxy.ProviderName.Value.ToLowerInvariant();
                iSnapshot.Update(new IdArraySnapshot(iThread, filled.Select(s => s.id), aProxy.ReadList, (index, id, metadata) =>
                    Pinnable(new MediaPreset((uint)filled[(int)index].index, id, metadata, playing && id == current, presetId => Play(aProxy, presetId, metadata)), mode, id), iLog));
            };
            var watchers = new CompositeDisposable(
                aProxy.ProviderName.CreateWatcher(v => { iProviderName.Update(v); refresh(); }),
                aProxy.IdArray.CreateWatcher(v => refresh()),
                aProxy.Id.CreateWatcher(v => refresh()),
                aProxy.TransportState.CreateWatcher(v => refresh()));
            // Each watcher has already called refresh once, and those calls were skipped. This
            // single call builds the first snapshot from values that all exist.
            opened = true;
            refresh();
            return watchers;
        }

        /// <summary>
        /// A preset's pin plays it again: its mode is the provider (lower case), its type radio, its
        /// uri names the preset's id.
        /// </summary>
        private IMediaPreset Pinnable(MediaPreset aPreset, string aMode, uint aId)
        {
            // These three tags let a pin made from this preset select the same radio preset again
            // through its mode and uri.
            aPreset.Add(iTagManager.Pins.Mode, aMode);
            aPreset.Add(iTagManager.Pins.Type, EPinType.Radio.ToTypeString());
            aPreset.Add(iTagManager.Pins.Uri, PinHelpers.BuildPinUri(aMode, EPinType.Radio, aId.ToString()));
            return aPreset;
        }

        private async Task Play(IProxyRadio aProxy, uint aId, IMediaMetadata aMetadata)
        {
            try
            {
                // The preset's audio uri is sent with its id, or null if its metadata has none.
                // Play is only asked for after SetId has finished.
                await aProxy.SetId(aId, aMetadata[iTagManager.Audio.Uri]?.Value);
                await aProxy.Play();
            }
            catch (Exception e)
            {
                // The handler is told about the failure, and the exception is thrown again so the
                // caller's task also faults.
                iErrorHandler(e);
                throw;
            }
        }

        protected override void Close()
        {
            // Name and ProviderName keep their last values. Only the presets are cleared.
            iSnapshot.Update(new NullSnapshot<IMediaPreset>());
        }

        public override void Dispose()
        {
            base.Dispose();
            iName.Dispose();
            iProviderName.Dispose();
            iSnapshot.Dispose();
        }
    }

    /// <summary>
    /// The pins of the room's product: Snapshot has every slot (an empty one null),
    /// SnapshotSparse only the set ones. Pins kept in the cloud account are not reached here, so
    /// their counts stay 0.
    /// </summary>
    public class StandardRoomWatcherPins : StandardRoomWatcherProxy<IProxyPins>
    {
        private readonly Watchable<bool> iActive;
        private readonly Watchable<bool> iAccountPinsEnabled;
        private readonly Watchable<bool> iCloudConnected;
        private readonly Watchable<uint> iDevicePinCountSparse;
        private readonly Watchable<uint> iAccountPinCountSparse;
        private readonly Watchable<uint> iAccountMaxCount;
        private readonly Watchable<string> iSubscribedUdn;
        private readonly Watchable<IWatchableSnapshot<IMediaPreset>> iSnapshot;
        private readonly Watchable<IWatchableSnapshot<IMediaPreset>> iSnapshotSparse;
        private readonly IDisposable iGroupsWatcher;

        public StandardRoomWatcherPins(IStandardRoom aRoom, ohLog.ILog aLog)
            : base(aRoom, aLog)
        {
            iActive = new Watchable<bool>(iThread, "Active", false);
            iAccountPinsEnabled = new Watchable<bool>(iThread, "AccountPinsEnabled", false);
            iCloudConnected = new Watchable<bool>(iThread, "CloudConnected", false);
            iDevicePinCountSparse = new Watchable<uint>(iThread, "DevicePinCountSparse", 0);
            iAccountPinCountSparse = new Watchable<uint>(iThread, "AccountPinCountSparse", 0);
            iAccountMaxCount = new Watchable<uint>(iThread, "AccountMaxCount", 0);
            iSubscribedUdn = new Watchable<string>(iThread, "SubscribedUdn", string.Empty);
            iSnapshot = new Watchable<IWatchableSnapshot<IMediaPreset>>(iThread, "Snapshot", new NullSnapshot<IMediaPreset>());
            iSnapshotSparse = new Watchable<IWatchableSnapshot<IMediaPreset>>(iThread, "SnapshotSparse", new NullSnapshot<IMediaPreset>());
            SupportedModes = new string[0];
            // This watcher calls no Start: its device is the first group with the "Pins"
            // attribute, not a source, so Enabled changes only when the proxy comes and goes.
            iGroupsWatcher = aRoom.Groups.CreateWatcher(groups => SetDevice(groups.Where(g => g.Attributes.Contains("Pins")).Select(g => g.Device).FirstOrDefault()));
        }

        public IWatchable<bool> Active { get { return iActive; } }
        public IWatchable<bool> AccountPinsEnabled { get { return iAccountPinsEnabled; } }
        public IWatchable<bool> CloudConnected { get { return iCloudConnected; } }
        public IWatchable<uint> DevicePinCountSparse { get { return iDevicePinCountSparse; } }
        public IWatchable<uint> AccountPinCountSparse { get { return iAccountPinCountSparse; } }
        public IWatchable<uint> AccountMaxCount { get { return iAccountMaxCount; } }
        public IWatchable<string> SubscribedUdn { get { return iSubscribedUdn; } }
        public IWatchable<IWatchableSnapshot<IMediaPreset>> Snapshot { get { return iSnapshot; } }
        public IWatchable<IWatchableSnapshot<IMediaPreset>> SnapshotSparse { get { return iSnapshotSparse; } }
        public uint DeviceMaxCount { get; private set; }
        public IEnumerable<string> SupportedModes { get; private set; }

        protected override IDisposable Open(IProxyPins aProxy)
        {
            // These are read once when the proxy opens and are not watched. Close leaves them as
            // they were.
            DeviceMaxCount = aProxy.DeviceMax;
            SupportedModes = aProxy.Modes.ToList();
            // Device is the device whose proxy is opening, so SubscribedUdn names the product the
            // pins come from.
            iSubscribedUdn.Update(Device.Udn ?? string.Empty);
            // Turns each pin the proxy reads into metadata and copies the result to a list, so it
            // is not evaluated again later.
            Func<IEnumerable<uint>, Task<IEnumerable<IMediaMetadata>>> read = async ids => (await aProxy.ReadList(ids)).Select(ToMetadata).ToList();
            // Pins are never marked playing. The preset's play action calls the proxy's InvokeId.
            Func<uint, uint, IMediaMetadata, IMediaPreset> create = (index, id, metadata) => new MediaPreset(index, id, metadata, false, aProxy.InvokeId);
            var watchers = new CompositeDisposable(
                aProxy.CloudConnected.CreateWatcher(v => iCloudConnected.Update(v)),
                aProxy.IdArray.CreateWatcher(slots =>
                {
                    // Only slots whose id is not 0 count as set. Example: slots [3, 0, 8] give a
                    // count of 2.
                    var filled = slots.Select((id, index) => new { id, index }).Where(s => s.id != 0).ToList();
                    iDevicePinCountSparse.Update((uint)filled.Count);
                    // The full snapshot has one entry per slot, and an empty slot gives null. With
                    // slots [3, 0, 8], Snapshot is [pin 3, null, pin 8] and SnapshotSparse is [pin
                    // 3 at index 0, pin 8 at index 2], so a preset keeps its slot index in both.
                    iSnapshot.Update(new IdArraySnapshot(iThread, slots, read, (index, id, metadata) => id == 0 ? null : create(index, id, metadata), iLog));
                    iSnapshotSparse.Update(new IdArraySnapshot(iThread, filled.Select(s => s.id), read,
                        (index, id, metadata) => create((uint)filled[(int)index].index, id, metadata), iLog));
                }));
            // Active goes true only after the first IdArray call has filled the snapshots.
            iActive.Update(true);
            return watchers;
        }

        private IMediaMetadata ToMetadata(IPin aPin)
        {
            var metadata = new MediaMetadata();
            metadata.Add(iTagManager.Pins.Mode, aPin.Mode);
            metadata.Add(iTagManager.Pins.Type, aPin.Type);
            metadata.Add(iTagManager.Pins.Uri, aPin.Uri);
            metadata.Add(iTagManager.Pins.Title, aPin.Title);
            metadata.Add(iTagManager.Pins.Shuffle, aPin.Shuffle.ToString());
            metadata.Add(iTagManager.Audio.Title, aPin.Title);
            metadata.Add(iTagManager.Audio.Description, aPin.Description);
            metadata.Add(iTagManager.Audio.Artwork, aPin.ArtworkUri);
            return metadata;
        }

        protected override void Close()
        {
            // CloudConnected, DeviceMaxCount and SupportedModes keep their last values here.
            iActive.Update(false);
            iDevicePinCountSparse.Update(0);
            iSubscribedUdn.Update(string.Empty);
            iSnapshot.Update(new NullSnapshot<IMediaPreset>());
            iSnapshotSparse.Update(new NullSnapshot<IMediaPreset>());
        }

        public Task Delete(uint aId)
        {
            return WithProxy(p => p.Clear(aId));
        }

        /// <summary>
        /// The ids say which pins the caller saw at the two indexes; the swap fails if either moved.
        /// </summary>
        public Task Swap(uint aIndex1, uint aId1, uint aIndex2, uint aId2)
        {
            return WithProxy(p =>
            {
                // The check uses the proxy's current slots. Example: the caller saw id 3 at slot 0
                // and id 8 at slot 2; if slot 2 now holds 5, or an index is past the end, the task
                // faults and the proxy is not asked to swap.
                var slots = p.IdArray.Value.ToList();
                if (aIndex1 >= slots.Count || aIndex2 >= slots.Count || slots[(int)aIndex1] != aId1 || slots[(int)aIndex2] != aId2)
                {
                    return Task.FromException(new InvalidOperationException("Pins have changed"));
                }
                return p.Swap(aIndex1, aIndex2);
            });
        }

        public Task Set(uint aIndex, string aMode, string aType, string aUri, string aTitle, string aDescription, bool aShuffle, string aArtworkUri)
        {
            return WithProxy(p => p.SetDevice(aIndex, aMode, aType, aUri, aTitle, aDescription, aArtworkUri, aShuffle));
        }

        public override void Dispose()
        {
            // The groups watcher is disposed first, so no SetDevice call can reach the proxy while
            // it is being disposed.
            iGroupsWatcher.Dispose();
            base.Dispose();
            foreach (var w in new[] { iActive, iAccountPinsEnabled, iCloudConnected })
            {
                w.Dispose();
            }
            foreach (var w in new[] { iDevicePinCountSparse, iAccountPinCountSparse, iAccountMaxCount })
            {
                w.Dispose();
            }
            iSubscribedUdn.Dispose();
            iSnapshot.Dispose();
            iSnapshotSparse.Dispose();
        }
    }
}
