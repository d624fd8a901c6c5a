// Stand-in for a player on the network (a host): one product holding its room's state (product,
// volume, info and time, playlist, radio presets, songcast receiver and sender, disc, pins), which
// its services' actions and the mock network's commands change. See README "Mock network".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CyreTro.Net.ControlPoint;
using CyreTro.Os.App;
using ohOs.Topology.Updates;

namespace CyreTro.Os
{
    public partial class StandInPlayer : StandInDevice
    {
        internal const uint kErrorIdNotFound = 800;
        internal const uint kErrorPlaylistFull = 801;
        private static readonly ITagManager kTags = new TagManager();
        // the kind of service of each proxy type offered when the player has that attribute, or a
        // source of that type
        private static readonly Dictionary<Type, string> kKindByAttribute = new Dictionary<Type, string>
        {
            { typeof(IProxyVolume), "Volume" }, { typeof(IProxyInfo), "Info" }, { typeof(IProxyTime), "Time" },
            { typeof(IProxySender), "Sender" }, { typeof(IProxyPins), "Pins" }, { typeof(IProxyDebug), "Debug" },
            { typeof(IProxyTransport), "Transport" }, { typeof(IProxyVolkano), "Volkano" },
            { typeof(ohOs.Topology.Updates.IProxyUpdate), "Update" }, { typeof(IProxyConfigApp), "ConfigApp" },
            { typeof(IProxyCredentials), "Credentials" }, { typeof(IProxyOAuth), "OAuth" }
        };
        private static readonly Dictionary<Type, string> kKindBySource = new Dictionary<Type, string>
        {
            { typeof(IProxyPlaylist), "Playlist" }, { typeof(IProxyRadio), "Radio" }, { typeof(IProxyReceiver), "Receiver" }, { typeof(IProxySdp), "Disc" }
        };

        private readonly TopologyNetwork iNetwork;
        private List<string> iAttributes;
        private List<SourceEntry> iSources = new List<SourceEntry>();
        private string iInfoKey;

        // product
        internal readonly Watchable<string> Room;
        internal readonly Watchable<string> Name;
        internal readonly Watchable<string> SourceXml;
        internal readonly Watchable<uint> SourceIndex;
        internal readonly Watchable<bool> Standby;
        // volume
        internal readonly Watchable<uint> Volume;
        internal readonly Watchable<uint> VolumeLimit;
        internal readonly Watchable<bool> Mute;
        // info and time
        internal readonly Watchable<IInfoMetadata> InfoMetadata;
        internal readonly Watchable<IInfoMetatext> InfoMetatext;
        internal readonly Watchable<IInfoDetails> InfoDetails;
        internal readonly Watchable<uint> Seconds;
        internal readonly Watchable<uint> Duration;
        // playlist
        internal readonly List<Entry> Tracks = new List<Entry>();
        internal readonly Watchable<IEnumerable<uint>> PlaylistIds;
        internal readonly Watchable<uint> PlaylistId;
        internal readonly Watchable<bool> Shuffle;
        internal readonly Watchable<bool> Repeat;
        internal uint TracksMax = 1000;
        // radio
        internal const uint kChannelsMax = 20;
        internal readonly Dictionary<uint, Entry> Presets = new Dictionary<uint, Entry>();
        internal readonly Watchable<IEnumerable<uint>> RadioIds;
        internal readonly Watchable<uint> RadioId;
        internal readonly Watchable<string> ProviderName;
        internal Entry Channel;
        // songcast
        internal readonly Watchable<ISenderMetadata> SenderMetadata;
        internal readonly Watchable<ISenderMetadata> ReceiverMetadata;
        // transport of each kind of source, and of whatever plays (the transport service)
        internal readonly Dictionary<string, Watchable<string>> TransportStates = new Dictionary<string, Watchable<string>>();
        internal readonly Watchable<bool> DiscShuffle;
        internal readonly Watchable<bool> DiscRepeat;
        internal readonly Watchable<string> TransportState;
        internal readonly Watchable<bool> CanPause;
        internal readonly Watchable<bool> CanSeek;
        internal readonly Watchable<bool> CanSkip;
        internal readonly Watchable<bool> PlayShuffle;
        internal readonly Watchable<bool> PlayRepeat;
        // pins
        internal const uint kPinsMax = 6;
        internal readonly Dictionary<uint, IPin> Pins = new Dictionary<uint, IPin>();
        internal readonly Watchable<IEnumerable<uint>> PinIds;
        internal readonly Watchable<bool> CloudConnected;
        // debug
        internal readonly List<string> Logs = new List<string>();
        private uint iNextId = 1;

        public StandInPlayer(TopologyNetwork aNetwork, string aUdn, string aRoom, string aName)
            : base(aNetwork, aUdn)
        {
            iNetwork = aNetwork;
            iAttributes = new List<string> { "Info", "Time", "Volume", "Sender", "Pins", "Debug" };
            Room = new Watchable<string>(aNetwork, "Room", aRoom);
            Name = new Watchable<string>(aNetwork, "Name", aName);
            SourceXml = new Watchable<string>(aNetwork, "SourceXml", string.Empty);
            SourceIndex = new Watchable<uint>(aNetwork, "SourceIndex", 0);
            Standby = new Watchable<bool>(aNetwork, "Standby", false);
            Volume = new Watchable<uint>(aNetwork, "Volume", 30);
            VolumeLimit = new Watchable<uint>(aNetwork, "VolumeLimit", 100);
            Mute = new Watchable<bool>(aNetwork, "Mute", false);
            InfoMetadata = new Watchable<IInfoMetadata>(aNetwork, "Metadata", new InfoMetadata(true, null));
            InfoMetatext = new Watchable<IInfoMetatext>(aNetwork, "Metatext", new InfoMetatext(true, null));
            InfoDetails = new Watchable<IInfoDetails>(aNetwork, "Details", new InfoDetails(true, 0, 0, 0, 0, false, string.Empty));
            Seconds = new Watchable<uint>(aNetwork, "Seconds", 0);
            Duration = new Watchable<uint>(aNetwork, "Duration", 0);
            PlaylistIds = new Watchable<IEnumerable<uint>>(aNetwork, "IdArray", new uint[0]);
            PlaylistId = new Watchable<uint>(aNetwork, "Id", 0);
            Shuffle = new Watchable<bool>(aNetwork, "Shuffle", false);
            Repeat = new Watchable<bool>(aNetwork, "Repeat", false);
            RadioIds = new Watchable<IEnumerable<uint>>(aNetwork, "IdArray", new uint[kChannelsMax]);
            RadioId = new Watchable<uint>(aNetwork, "Id", 0);
            ProviderName = new Watchable<string>(aNetwork, "ProviderName", "TuneIn");
            SenderMetadata = new Watchable<ISenderMetadata>(aNetwork, "Sender", new SenderMetadata(aRoom, "ohz://" + aUdn));
            ReceiverMetadata = new Watchable<ISenderMetadata>(aNetwork, "Receiver", null);
            foreach (var type in new[] { "Playlist", "Radio", "Receiver", "Disc" })
            {
                TransportStates.Add(type, new Watchable<string>(aNetwork, "TransportState", "Stopped"));
            }
            DiscShuffle = new Watchable<bool>(aNetwork, "Shuffle", false);
            DiscRepeat = new Watchable<bool>(aNetwork, "Repeat", false);
            TransportState = new Watchable<string>(aNetwork, "TransportState", "Stopped");
            CanPause = new Watchable<bool>(aNetwork, "CanPause", false);
            CanSeek = new Watchable<bool>(aNetwork, "CanSeek", false);
            CanSkip = new Watchable<bool>(aNetwork, "CanSkip", false);
            PlayShuffle = new Watchable<bool>(aNetwork, "Shuffle", false);
            PlayRepeat = new Watchable<bool>(aNetwork, "Repeat", false);
            PinIds = new Watchable<IEnumerable<uint>>(aNetwork, "IdArray", new uint[kPinsMax]);
            CloudConnected = new Watchable<bool>(aNetwork, "CloudConnected", false);
            CloudAssociation = new Watchable<string>(aNetwork, "AssociationStatus", "NotAssociated");
            CloudAccountId = new Watchable<string>(aNetwork, "AccountId", string.Empty);
            SoftwareStatus = new Watchable<ISoftwareStatus>(aNetwork, "SoftwareStatus", NewSoftwareStatus());
            ExecutorStatus = new Watchable<IExecutorStatus>(aNetwork, "ExecutorStatus", new ExecutorState(EExecutorStatus.eIdle));
            JobStatus = new Watchable<IJobStatus>(aNetwork, "JobStatus", new JobList(new IJob[0]));
            aNetwork.Execute(() => SetSources(new[] { "Playlist:Playlist", "Radio:Radio", "Songcast:Receiver" }));
        }

        internal class SourceEntry
        {
            public string Name;
            public string SystemName;
            public string Type;
            public bool Visible;
        }

        /// <summary>
        /// A playlist track or a radio channel: its id, uri and metadata (the uri included).
        /// </summary>
        internal class Entry
        {
            public Entry(uint aId, string aUri, IMediaMetadata aMetadata)
            {
                Id = aId;
                Uri = aUri;
                var metadata = new MediaMetadata(aMetadata);
                metadata.Add(kTags.Audio.Uri, aUri);
                Metadata = metadata;
            }

            public uint Id { get; }
            public string Uri { get; }
            public IMediaMetadata Metadata { get; }
        }

        internal IEnumerable<string> Attributes { get { return iAttributes; } }

        internal string CurrentType
        {
            get
            {
                var source = iSources.ElementAtOrDefault((int)SourceIndex.Value);
                return source == null ? null : source.Type;
            }
        }

        public override bool HasService(Type aServiceType)
        {
            return ServiceKind(aServiceType) != null;
        }

        private string ServiceKind(Type aType)
        {
            if (InFallback && !kFallbackServices.Contains(aType))
            {
                return null;
            }
            if (aType == typeof(IProxyProduct))
            {
                return "Product";
            }
            if (aType == typeof(IProxyCloud))
            {
                return iAttributes.Contains("Cloud") || iAttributes.Contains("belbetix:Cloud") ? "Cloud" : null;
            }
            string kind;
            if (kKindByAttribute.TryGetValue(aType, out kind))
            {
                return iAttributes.Contains(kind) ? kind : null;
            }
            if (kKindBySource.TryGetValue(aType, out kind))
            {
                return iSources.Any(s => s.Type == kind) ? kind : null;
            }
            return null;
        }

        protected override object CreateProxy(Type aServiceType)
        {
            var kind = ServiceKind(aServiceType);
            switch (kind)
            {
                case "Product": return new ProductProxy(this);
                case "Volume": return new VolumeProxy(this);
                case "Info": return new InfoProxy(this);
                case "Time": return new TimeProxy(this);
                case "Sender": return new SenderProxy(this);
                case "Pins": return new PinsProxy(this);
                case "Debug": return new DebugProxy(this);
                case "Transport": return new TransportProxy(this);
                case "Volkano": return new VolkanoProxy(this);
                case "Update": return new UpdateProxy(this);
                case "ConfigApp": return new ConfigAppProxy(this);
                case "Credentials": return new CredentialsProxy(this);
                case "OAuth": return new OAuthProxy(this);
                case "Cloud": return new CloudProxy(this);
                default: return NewSourceProxy(kind);
            }
        }

        /// <summary>
        /// The proxy of the source type given (null for another kind).
        /// </summary>
        private SourceProxy NewSourceProxy(string aType)
        {
            switch (aType)
            {
                case "Playlist": return new PlaylistProxy(this);
                case "Radio": return new RadioProxy(this);
                case "Receiver": return new ReceiverProxy(this);
                case "Disc": return new DiscProxy(this);
                default: return null;
            }
        }

        internal uint NewId()
        {
            return iNextId++;
        }

        private void SetSources(IEnumerable<string> aSources)
        {
            iSources = aSources.Select(s => s.Split(':')).Select(p => new SourceEntry
            {
                Name = p[0],
                SystemName = p[0],
                Type = p.Length > 1 ? p[1] : p[0],
                Visible = p.Length < 3 || p[2] != "hidden"
            }).ToList();
            PublishSources();
            if (SourceIndex.Value >= iSources.Count)
            {
                SourceIndex.Update(0);
            }
        }

        private void PublishSources()
        {
            SourceXml.Update(new XElement("SourceList", iSources.Select(s => new XElement("Source",
                new XElement("Name", s.Name), new XElement("SystemName", s.SystemName), new XElement("Type", s.Type), new XElement("Visible", s.Visible)))).ToString());
        }

        /// <summary>
        /// Makes the source given (else the first source of the type) current and the only one playing.
        /// </summary>
        internal void Select(string aType, SourceEntry aSource = null)
        {
            var index = aSource == null ? iSources.FindIndex(s => s.Type == aType) : iSources.IndexOf(aSource);
            if (index < 0)
            {
                throw new ProxyError(kErrorIdNotFound, "No " + aType + " source");
            }
            SourceIndex.Update((uint)index);
            foreach (var state in TransportStates.Where(s => s.Key != aType))
            {
                state.Value.Update("Stopped");
            }
        }

        internal void SetTransport(string aType, string aState, SourceEntry aSource = null)
        {
            if (aState != "Stopped")
            {
                Select(aType, aSource);
            }
            TransportStates[aType].Update(aState);
        }

        internal Entry CurrentTrack
        {
            get { return Tracks.FirstOrDefault(t => t.Id == PlaylistId.Value); }
        }

        internal void PublishTracks()
        {
            PlaylistIds.Update(Tracks.Select(t => t.Id).ToList());
        }

        internal void PublishPresets()
        {
            RadioIds.Update(Enumerable.Range(0, (int)kChannelsMax).Select(i => Presets.TryGetValue((uint)i, out var preset) ? preset.Id : 0).ToList());
        }

        /// <summary>
        /// The radio preset with the id given, or null.
        /// </summary>
        internal Entry PresetWithId(uint aId)
        {
            return Presets.Values.FirstOrDefault(p => p.Id == aId);
        }

        internal void PublishPins(IList<uint> aSlots)
        {
            PinIds.Update(aSlots.ToList());
        }

        /// <summary>
        /// After each change: info and time follow the item now playing (when it is another one),
        /// and the transport service follows the current source.
        /// </summary>
        protected override void Changed()
        {
            var type = CurrentType;
            Entry item = null;
            if (type == "Playlist")
            {
                item = CurrentTrack;
            }
            else if (type == "Radio")
            {
                item = Channel;
            }
            var key = type + "/" + (item == null ? string.Empty : item.Id + item.Uri) + "/" + (type == "Receiver" ? ReceiverMetadata.Value?.Uri : null);
            if (key != iInfoKey && (type == "Playlist" || type == "Radio" || type == "Receiver"))
            {
                iInfoKey = key;
                var metadata = item == null ? new MediaMetadata() : new MediaMetadata(item.Metadata);
                if (type == "Receiver" && ReceiverMetadata.Value != null)
                {
                    metadata.Add(kTags.Audio.Title, ReceiverMetadata.Value.Name);
                }
                uint duration;
                uint.TryParse(metadata[kTags.Audio.Duration]?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out duration);
                InfoMetadata.Update(new InfoMetadata(true, metadata));
                InfoDetails.Update(new InfoDetails(true, duration, 0, 0, 0, false, string.Empty));
                Duration.Update(duration);
                Seconds.Update(0);
            }
            Watchable<string> state;
            TransportState.Update(type != null && TransportStates.TryGetValue(type, out state) ? state.Value : "Stopped");
            CanPause.Update(type == "Playlist" || type == "Radio" || type == "Disc");
            CanSeek.Update(Duration.Value > 0 && (type == "Playlist" || type == "Disc"));
            CanSkip.Update(type == "Playlist" || type == "Disc");
            PlayShuffle.Update(type == "Disc" ? DiscShuffle.Value : type == "Playlist" && Shuffle.Value);
            PlayRepeat.Update(type == "Disc" ? DiscRepeat.Value : type == "Playlist" && Repeat.Value);
            if (SenderMetadata.Value.Name != Room.Value)
            {
                SenderMetadata.Update(new SenderMetadata(Room.Value, SenderMetadata.Value.Uri));
            }
        }

        internal void PlaylistPlay()
        {
            if (PlaylistId.Value == 0 && Tracks.Any())
            {
                PlaylistId.Update(Tracks[0].Id);
            }
            SetTransport("Playlist", Tracks.Any() ? "Playing" : "Stopped");
        }

        /// <summary>
        /// Empties the playlist and stops it (the caller publishes the tracks).
        /// </summary>
        internal void PlaylistClear()
        {
            Tracks.Clear();
            PlaylistId.Update(0);
            SetTransport("Playlist", "Stopped");
        }

        /// <summary>
        /// Moves by aStep tracks; past either end it wraps with repeat on, else it stops.
        /// </summary>
        internal void PlaylistSkip(int aStep)
        {
            var index = Tracks.FindIndex(t => t.Id == PlaylistId.Value) + aStep;
            if (index >= 0 && index < Tracks.Count)
            {
                PlaylistId.Update(Tracks[index].Id);
            }
            else if (Repeat.Value && Tracks.Any())
            {
                PlaylistId.Update(aStep > 0 ? Tracks[0].Id : Tracks[Tracks.Count - 1].Id);
            }
            else
            {
                SetTransport("Playlist", "Stopped");
            }
        }

        internal void Seek(long aSeconds)
        {
            Seconds.Update((uint)Math.Max(0, Duration.Value > 0 ? Math.Min(aSeconds, Duration.Value) : aSeconds));
        }

        internal void SetVolume(long aValue)
        {
            Volume.Update((uint)Math.Max(0, Math.Min(aValue, VolumeLimit.Value)));
        }

        /// <summary>
        /// A pin plays the source its uri names ("&lt;mode&gt;://&lt;source type&gt;?...", a source pin's
        /// "systemName=" choosing among sources of that type), from where it stopped;
        /// a radio pin ("&lt;provider&gt;://radio?id=&lt;preset id&gt;&amp;...") plays that preset.
        /// </summary>
        internal void InvokePin(uint aId)
        {
            IPin pin;
            if (!Pins.TryGetValue(aId, out pin))
            {
                throw new ProxyError(kErrorIdNotFound, "Pin not found");
            }
            var uri = new Uri(pin.Uri);
            var query = Lri.ParseQuery(uri.Query.TrimStart('?'));
            string systemName = null;
            if (pin.Mode == "source")
            {
                query.TryGetValue("systemName", out systemName);
            }
            var source = iSources.FirstOrDefault(s => string.Equals(s.Type, uri.Host, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(systemName) || s.SystemName == systemName));
            if (source == null)
            {
                throw new ProxyError(kErrorIdNotFound, "Nothing plays " + pin.Uri);
            }
            var type = source.Type;
            if (type == "Playlist")
            {
                PlaylistPlay();
            }
            else if (type == "Radio" && pin.Mode != "source")
            {
                // a radio pin names the preset it plays
                var id = uint.Parse(query["id"]);
                Channel = PresetWithId(id) ?? throw new ProxyError(kErrorIdNotFound, "Nothing plays " + pin.Uri);
                RadioId.Update(id);
                SetTransport(type, "Playing");
            }
            else
            {
                SetTransport(type, "Playing", source);
            }
        }
    }
}
