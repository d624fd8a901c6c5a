using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// RoomsAvailable holds every room by name; Rooms leaves out those that are only a static zone
    /// receiver. HasMultiroom is whether any product on the network can send to others.
    /// </summary>
    public interface IStandardHouse : IDisposable
    {
        IWatchableOrdered<IStandardRoom> Rooms { get; }
        IWatchableOrdered<IStandardRoom> RoomsAvailable { get; }
        IWatchable<bool> HasMultiroom { get; }
    }

    public interface IStaticZoneReceiversCollection
    {
        bool AddStaticZoneReceiver(IDevice aDevice, IStandardRoom aRoom);
        void RemoveStaticZoneReceiver(IDevice aDevice, IStandardRoom aRoom);
    }

    public interface IStandardRoom
    {
        string Id { get; }
        string Name { get; }
        IWatchable<EStandby> Standby { get; }
        IWatchable<IEnumerable<ITopologyGroup>> Groups { get; }
        IWatchable<IEnumerable<ITopologySource>> Sources { get; }
        IWatchable<ITopologySource> Source { get; }
        IWatchable<IZoneSender> ZoneSender { get; }
        IWatchable<IZoneReceiver> ZoneReceiver { get; }
        void SetStandby(bool aValue);

        /// <summary>
        /// Listen to aRoom's zone: this room's receiver is set to aRoom's sender and played.
        /// </summary>
        void GroupWith(IStandardRoom aRoom);

        /// <summary>
        /// Stop listening: the receiver stops and the room goes back to its first other visible source.
        /// </summary>
        void UnGroup();

        /// <summary>
        /// aLeft runs when the room leaves the house, until Unjoin is given the same action.
        /// </summary>
        void Join(Action aLeft);
        void Unjoin(Action aLeft);

        /// <summary>
        /// Plays a single stream (a station) on the room's radio source.
        /// </summary>
        Task Play(string aUri, IMediaMetadata aMetadata);
        Task PlayMix(string aUri);

        /// <summary>
        /// The radio presets of the room's radio source follow this TuneIn account.
        /// </summary>
        Task SetRadioPresetAccount(string aAccount);

        IStandardRoomController CreateController();
        IStandardRoomInfo CreateInfoController();
        IStandardRoomTime CreateTimeController();
        IVolumeController CreateVolumeController();
    }

    /// <summary>
    /// The room's zone as a sender. Sender is null when the room cannot send; Listeners are the
    /// rooms listening, by name.
    /// </summary>
    public interface IZoneSender
    {
        IProxySender Sender { get; }
        IStandardRoom Room { get; }
        IWatchableOrdered<IStandardRoom> Listeners { get; }
        IWatchable<bool> HasListeners { get; }
        IWatchable<bool> CanAddListeners { get; }
        IVolumeController CreateVolumeController();
    }

    /// <summary>
    /// Enabled when the room can listen; ZoneSender is the zone it listens to, or null.
    /// </summary>
    public interface IZoneReceiver
    {
        bool Enabled { get; }
        bool IsStatic { get; }
        IZoneSender ZoneSender { get; }
    }

    public interface IStandardRoomController : IDisposable
    {
        IWatchable<bool> Active { get; }
        IWatchable<bool> HasSourceControl { get; }
        IWatchable<bool> HasPlayMode { get; }
        IWatchable<bool> CanPause { get; }
        IWatchable<bool> CanStop { get; }
        IWatchable<bool> CanSeek { get; }
        IWatchable<bool> CanNext { get; }
        IWatchable<bool> CanPrev { get; }
        IWatchable<bool> Shuffle { get; }
        IWatchable<bool> Repeat { get; }
        IWatchable<string> TransportState { get; }
        IWatchable<bool> HasInfoNext { get; }
        IWatchable<IInfoMetadata> InfoNext { get; }
        void Play();
        void Pause();
        void Stop();
        void Previous();
        void Next();
        void Seek(uint aSeconds);
        void SeekRelative(int aSeconds);
        void SetRepeat(bool aValue);
        void SetShuffle(bool aValue);
    }

    public interface IStandardRoomInfo : IDisposable
    {
        IWatchable<bool> Active { get; }
        IWatchable<IInfoChannel> Channel { get; }
        IWatchable<IInfoMetadata> Metadata { get; }
        IWatchable<IInfoMetatext> Metatext { get; }
        IWatchable<IInfoDetails> Details { get; }
    }

    public interface IStandardRoomTime : IDisposable
    {
        IWatchable<bool> Active { get; }
        IWatchable<uint> Seconds { get; }
        IWatchable<uint> Duration { get; }
    }

    public interface IVolumeController : IDisposable
    {
        string Id { get; }
        string Name { get; }
        IWatchable<bool> HasVolume { get; }
        IWatchable<bool> Mute { get; }
        IWatchable<uint> Volume { get; }
        IWatchable<uint> VolumeLimit { get; }
        IWatchable<bool> CanParticipateInZoneVolume { get; }
        void SetMute(bool aValue);
        void SetVolume(uint aValue);
        void VolumeInc();
        void VolumeDec();
    }

    public interface IZoneVolumeControllerProvider : IDisposable
    {
        IWatchable<IVolumeController> MasterVolumeController { get; }
        IWatchableOrdered<IVolumeController> VolumeControllers { get; }
        IVolumeController VolumeControllerForRoom(string aRoomId);
    }

    public interface ITransportController : IDisposable
    {
        void Play();
        void Pause();
        void Stop();
        void Previous();
        void Next();
        void Seek(uint aSeconds);
        void SeekRelative(int aSeconds);
        void SetRepeat(bool aValue);
        void SetShuffle(bool aValue);
    }

    /// <summary>
    /// The state a transport controller writes.
    /// </summary>
    public interface IWatchableTransportState
    {
        Watchable<bool> Repeat { get; }
        Watchable<bool> Shuffle { get; }
        Watchable<bool> CanPause { get; }
        Watchable<bool> CanSeek { get; }
        Watchable<bool> CanNext { get; }
        Watchable<bool> CanPrev { get; }
        Watchable<bool> HasPlayMode { get; }
        Watchable<bool> HasTransportControl { get; }
        Watchable<string> TransportState { get; }
    }

    /// <summary>
    /// Writes a player's play queue. Insert after null inserts first.
    /// </summary>
    public interface IPlaylistWriter
    {
        uint TracksMax { get; }
        Task<IMediaPresetIdentifier> Insert(IMediaPresetIdentifier aAfter, string aUri, IMediaMetadata aMetadata, bool aPlay);
        Task<IMediaPresetIdentifier> InsertNext(string aUri, IMediaMetadata aMetadata, bool aPlay);
        Task<IMediaPresetIdentifier> InsertEnd(string aUri, IMediaMetadata aMetadata, bool aPlay);
        Task Delete(IMediaPresetIdentifier aId);
        Task DeleteAll();

        /// <summary>
        /// Deletes tracks until aCount more fit, oldest first, never the one playing.
        /// </summary>
        Task MakeRoomForInsert(uint aCount);
    }

    public class PlaylistFullException : Exception
    {
        public PlaylistFullException() : base("Playlist full")
        {
        }
    }

    public interface IStandardPlaylistWriter : IDisposable
    {
        uint TracksMax { get; }
        Task Play(IMediaDatum aDatum);
        Task Play(IEnumerable<IMediaDatum> aDatums);
        Task PlayNext(IMediaDatum aDatum);
        Task PlayNext(IEnumerable<IMediaDatum> aDatums);
        Task PlayLater(IMediaDatum aDatum);
        Task PlayLater(IEnumerable<IMediaDatum> aDatums);
        Task PlayFromHere(IEnumerable<IMediaDatum> aDatumsToPlayFrom, IEnumerable<IMediaDatum> aPriorDatumsFromParentCollection);
        Task Delete(IMediaPreset aPreset);
        Task Delete(IEnumerable<IMediaPreset> aPresets);
        Task DeleteAll();
        Task Reorder(IMediaPreset aAfterPreset, IMediaPreset aPreset);
        Task Reorder(IMediaPreset aAfterPreset, IEnumerable<IMediaPreset> aPresets);
    }

    public interface ITrackCollector : IDisposable
    {
        Task<IEnumerable<IMediaDatum>> Collect(IProxyMediaEndpoint aMediaEndpoint, IMediaDatum aDatum, CancellationToken aToken, string[] aLocale);
        Task<IEnumerable<IMediaDatum>> Collect(IProxyMediaEndpoint aMediaEndpoint, IEnumerable<IMediaDatum> aDatums, CancellationToken aToken, string[] aLocale);
        void Cancel();
    }

    public interface ITrackCollectorPolicy
    {
        int MaxTracks { get; }
        bool CanExpand(IMediaDatum aDatum);
        bool CanPlay(IMediaDatum aDatum);
    }

    /// <summary>
    /// Containers (albums, artists, playlists, podcasts, folders) are expanded; tracks and
    /// episodes with a uri are played; stations, shows and mixes are neither.
    /// </summary>
    public class StandardTrackCollectorPolicy : ITrackCollectorPolicy
    {
        private readonly ITagManager iTagManager;

        public StandardTrackCollectorPolicy(ITagManager aTagManager, int aMaxTracks)
        {
            iTagManager = aTagManager;
            MaxTracks = aMaxTracks;
        }

        public int MaxTracks { get; }

        public bool CanExpand(IMediaDatum aDatum)
        {
            var type = aDatum.Type.FirstOrDefault();
            return type != null && type != iTagManager.Radio.Station && type != iTagManager.Radio.Show
                && type != iTagManager.Audio.Mix && type != iTagManager.Audio.Episode;
        }

        public bool CanPlay(IMediaDatum aDatum)
        {
            var type = aDatum.Type.FirstOrDefault();
            return (type == null || type == iTagManager.Audio.Episode) && !string.IsNullOrEmpty(aDatum[iTagManager.Audio.Uri]?.Value);
        }
    }

    /// <summary>
    /// A browsable source of media: a media server, a service, the local playlists. Attributes
    /// say what it offers ("Browse", "List", "Search", "Tabs", "Device", "iTunes").
    /// </summary>
    public interface IProxyMediaEndpoint : IDisposable
    {
        string Id { get; }
        string Name { get; }
        string ManufacturerName { get; }
        IEnumerable<string> Attributes { get; }

        /// <summary>
        /// Calls back on the watchable thread with a new session, or with null if none can be made.
        /// </summary>
        void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale);

        void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale);
    }

    /// <summary>
    /// Each query replaces Snapshot and then calls back (on the watchable thread); a failure goes to
    /// Error instead.
    /// </summary>
    public interface IMediaEndpointSession : IDisposable
    {
        IWatchableSnapshot<IMediaDatum> Snapshot { get; }
        Action<Exception> Error { set; }
        void Browse(IMediaDatum aDatum, Action aCallback);
        void List(ITag aTag, Action aCallback);
        void Link(ITag aTag, string aValue, Action aCallback);
        void Match(ITag aTag, string aValue, Action aCallback);
        void Search(string aValue, Action aCallback);
    }

    public static class MediaEndpointExtensions
    {
        public static bool SupportsList(this IProxyMediaEndpoint aEndpoint)
        {
            return aEndpoint.Attributes.Contains("List");
        }

        public static bool SupportsSearch(this IProxyMediaEndpoint aEndpoint)
        {
            return aEndpoint.Attributes.Contains("Search");
        }

        public static bool SupportsTabs(this IProxyMediaEndpoint aEndpoint)
        {
            return aEndpoint.Attributes.Contains("Tabs");
        }

        public static bool IsDevice(this IProxyMediaEndpoint aEndpoint)
        {
            return aEndpoint.Attributes.Contains("Device");
        }

        public static bool IsItunes(this IProxyMediaEndpoint aEndpoint)
        {
            return aEndpoint.Attributes.Contains("iTunes");
        }
    }

    public interface IMusicEndpoint
    {
        bool Enabled { get; }
        IProxyMediaEndpoint Endpoint { get; }
    }

    /// <summary>
    /// The media servers on the network by name, and the local one chosen with SetLocal (disabled
    /// while it is absent).
    /// </summary>
    public interface IStandardMedia : IDisposable
    {
        IWatchable<IMusicEndpoint> MusicEndpoint { get; }
        IWatchableOrdered<IProxyMediaEndpoint> MusicEndpoints { get; }
        void SetLocal(string aId);
    }
}
