/*
 * Declares the proxies through which the app reads and drives a player's services, plus the small
 * immutable values those proxies publish. The value classes only copy their constructor arguments,
 * except InfoMetadata and InfoMetatext, which put an empty MediaMetadata in place of null.
 * PlaylistWriter drives IProxyPlaylist, and StandardRoom drives IProxyRadio and IProxyReceiver.
 * StandardRoom also reads IProxySender metadata for its SenderUri.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    // Proxies of a player's services. Their watchables belong to the network's thread; actions
    // return a task that fails with the device's error.

    public interface IProxyProduct : IDisposable
    {
        IDevice Device { get; }
        IWatchable<string> Room { get; }
        IWatchable<string> Name { get; }
        IWatchable<string> SourceXml { get; }
        IWatchable<uint> SourceIndex { get; }
        IWatchable<bool> Standby { get; }
        /// <summary>
        /// A plain sequence, read as is rather than watched.
        /// </summary>
        IEnumerable<string> Attributes { get; }
        string ModelName { get; }
        string ManufacturerName { get; }
        string ProductId { get; }
        string ProductImageUri { get; }
        Task SetSourceIndex(uint aValue);
        Task SetStandby(bool aValue);
    }

    public interface IProxyVolume : IDisposable
    {
        IWatchable<uint> Volume { get; }
        IWatchable<uint> VolumeLimit { get; }
        IWatchable<bool> Mute { get; }
        Task SetVolume(uint aValue);
        /// <summary>
        /// VolumeInc and VolumeDec take no argument, so the device chooses the step.
        /// </summary>
        Task VolumeInc();
        Task VolumeDec();
        Task SetMute(bool aValue);
    }

    public interface IProxyInfo : IDisposable
    {
        IWatchable<IInfoDetails> Details { get; }
        IWatchable<IInfoMetadata> Metadata { get; }
        IWatchable<IInfoMetatext> Metatext { get; }
    }

    public interface IProxyTime : IDisposable
    {
        IWatchable<uint> Seconds { get; }
        IWatchable<uint> Duration { get; }
    }

    /// <summary>
    /// Transport of a source; Play also makes the source the current one.
    /// </summary>
    public interface IProxySourceTransport : IDisposable
    {
        IWatchable<string> TransportState { get; }
        Task Play();
        Task Pause();
        Task Stop();
        /// <summary>
        /// SeekSecondAbsolute takes an unsigned position, while SeekSecondRelative is signed, so a
        /// value such as -10 moves backwards.
        /// </summary>
        Task SeekSecondAbsolute(uint aValue);
        Task SeekSecondRelative(int aValue);
    }

    public interface IProxySdp : IProxySourceTransport
    {
        IWatchable<bool> Shuffle { get; }
        IWatchable<bool> Repeat { get; }
        Task Previous();
        Task Next();
        Task SetRepeat(bool aValue);
        Task SetShuffle(bool aValue);
    }

    /// <summary>
    /// The play queue: tracks by id in IdArray order, Id the current one (0 for none). ReadList
    /// gives each id's metadata (its Audio.Uri included), null for an id no longer there. Insert
    /// after id 0 inserts first, and fails with error 801 when TracksMax tracks are there.
    /// </summary>
    public interface IProxyPlaylist : IProxySdp
    {
        /// <summary>
        /// PlaylistWriter inserts after this id for InsertNext and spares this track when making
        /// room.
        /// </summary>
        IWatchable<uint> Id { get; }
        /// <summary>
        /// InsertEnd inserts after its last entry; MakeRoomForInsert deletes starting from its
        /// first.
        /// </summary>
        IWatchable<IEnumerable<uint>> IdArray { get; }
        /// <summary>
        /// A plain value, not watched; MakeRoomForInsert subtracts the queue length from it to find
        /// the free slots.
        /// </summary>
        uint TracksMax { get; }
        Task<IEnumerable<IMediaMetadata>> ReadList(IEnumerable<uint> aIds);
        Task SeekId(uint aId);
        /// <summary>
        /// Returns the new track's id, which PlaylistWriter can seek to and wraps as an identifier.
        /// </summary>
        Task<uint> Insert(uint aAfterId, string aUri, IMediaMetadata aMetadata);
        Task DeleteId(uint aId);
        Task DeleteAll();
    }

    /// <summary>
    /// Radio presets: IdArray holds ChannelsMax slots, 0 for an empty one; Id is the preset
    /// playing (0 when a channel was set directly).
    /// </summary>
    public interface IProxyRadio : IProxySourceTransport
    {
        IWatchable<uint> Id { get; }
        IWatchable<IEnumerable<uint>> IdArray { get; }
        IWatchable<string> ProviderName { get; }
        uint ChannelsMax { get; }
        Task<IEnumerable<IMediaMetadata>> ReadList(IEnumerable<uint> aIds);
        Task SetId(uint aId, string aUri);
        /// <summary>
        /// StandardRoom.Play calls this and then Play; PlayMix reaches it with null metadata.
        /// </summary>
        Task SetChannel(string aUri, IMediaMetadata aMetadata);
    }

    public interface ISenderMetadata
    {
        string Name { get; }
        /// <summary>
        /// ListeningTo treats a null or empty Uri as not listening; SenderUri returns this value as
        /// it stands.
        /// </summary>
        string Uri { get; }
    }

    public interface IProxySender : IDisposable
    {
        IDevice Device { get; }
        IWatchable<ISenderMetadata> Metadata { get; }
    }

    /// <summary>
    /// Songcast receiver: Metadata is the sender it is set to (null for none).
    /// </summary>
    public interface IProxyReceiver : IDisposable
    {
        IWatchable<string> TransportState { get; }
        IWatchable<ISenderMetadata> Metadata { get; }
        Task Play();
        Task Stop();
        /// <summary>
        /// GroupWith passes the sender's current Metadata value here and then calls Play.
        /// </summary>
        Task SetSender(ISenderMetadata aMetadata);
    }

    /// <summary>
    /// Transport of whatever source is playing, for products that offer it.
    /// </summary>
    public interface IProxyTransport : IDisposable
    {
        IWatchable<string> TransportState { get; }
        /// <summary>
        /// The capability flags are watchables, like the state they sit beside.
        /// </summary>
        IWatchable<bool> CanPause { get; }
        IWatchable<bool> CanSeek { get; }
        IWatchable<bool> CanSkipNext { get; }
        IWatchable<bool> CanSkipPrevious { get; }
        IWatchable<bool> Shuffle { get; }
        IWatchable<bool> Repeat { get; }
        Task Play();
        Task Pause();
        Task Stop();
        Task SkipNext();
        Task SkipPrevious();
        Task SeekSecondAbsolute(uint aValue);
        Task SeekSecondRelative(int aValue);
        Task SetRepeat(bool aValue);
        Task SetShuffle(bool aValue);
    }

    public interface IPin
    {
        uint Id { get; }
        string Mode { get; }
        string Type { get; }
        string Uri { get; }
        string Title { get; }
        string Description { get; }
        string ArtworkUri { get; }
        bool Shuffle { get; }
    }

    /// <summary>
    /// Device pins: IdArray holds DeviceMax slots in index order, 0 for an empty one.
    /// </summary>
    public interface IProxyPins : IDisposable
    {
        uint DeviceMax { get; }
        IEnumerable<string> Modes { get; }
        IWatchable<IEnumerable<uint>> IdArray { get; }
        IWatchable<bool> CloudConnected { get; }
        Task<IEnumerable<IPin>> ReadList(IEnumerable<uint> aIds);
        Task InvokeId(uint aId);
        /// <summary>
        /// SetDevice and Swap address slots by index, but InvokeId and Clear take a pin id.
        /// </summary>
        Task SetDevice(uint aIndex, string aMode, string aType, string aUri, string aTitle, string aDescription, string aArtworkUri, bool aShuffle);
        Task Clear(uint aId);
        Task Swap(uint aIndex1, uint aIndex2);
    }

    public interface IProxyDebug : IDisposable
    {
        Task SendLog(string aData);
    }

    public interface IInfoChannel
    {
        bool Enabled { get; }
        string Name { get; }
        string Type { get; }
    }

    public interface IInfoMetadata
    {
        bool Enabled { get; }
        IMediaMetadata Metadata { get; }
    }

    public interface IInfoMetatext
    {
        bool Enabled { get; }
        IMediaMetadata Metatext { get; }
    }

    public interface IInfoDetails
    {
        bool Enabled { get; }
        uint Duration { get; }
        uint BitRate { get; }
        uint BitDepth { get; }
        uint SampleRate { get; }
        bool Lossless { get; }
        string CodecName { get; }
    }

    public class InfoChannel : IInfoChannel
    {
        public InfoChannel(bool aEnabled, string aName, string aType)
        {
            Enabled = aEnabled;
            Name = aName;
            Type = aType;
        }

        public bool Enabled { get; }
        public string Name { get; }
        public string Type { get; }
    }

    public class InfoMetadata : IInfoMetadata
    {
        public InfoMetadata(bool aEnabled, IMediaMetadata aMetadata)
        {
            Enabled = aEnabled;
            // Null becomes an empty MediaMetadata, so Metadata is never null.
            Metadata = aMetadata ?? new MediaMetadata();
        }

        public bool Enabled { get; }
        public IMediaMetadata Metadata { get; }
    }

    public class InfoMetatext : IInfoMetatext
    {
        public InfoMetatext(bool aEnabled, IMediaMetadata aMetatext)
        {
            Enabled = aEnabled;
            // Null becomes an empty MediaMetadata, so Metatext is never null.
            Metatext = aMetatext ?? new MediaMetadata();
        }

        public bool Enabled { get; }
        public IMediaMetadata Metatext { get; }
    }

    public class InfoDetails : IInfoDetails
    {
        /// <summary>
        /// Copies every argument unchanged; CodecName is not checked for null.
        /// </summary>
        public InfoDetails(bool aEnabled, uint aDuration, uint aBitRate, uint aBitDepth, uint aSampleRate, bool aLossless, string aCodecName)
        {
            Enabled = aEnabled;
            Duration = aDuration;
            BitRate = aBitRate;
            BitDepth = aBitDepth;
            SampleRate = aSampleRate;
            Lossless = aLossless;
            CodecName = aCodecName;
        }

        public bool Enabled { get; }
        public uint Duration { get; }
        public uint BitRate { get; }
        public uint BitDepth { get; }
        public uint SampleRate { get; }
        public bool Lossless { get; }
        public string CodecName { get; }
    }

    public class SenderMetadata : ISenderMetadata
    {
        public SenderMetadata(string aName, string aUri)
        {
            Name = aName;
            Uri = aUri;
        }

        public string Name { get; }
        public string Uri { get; }
    }
}
