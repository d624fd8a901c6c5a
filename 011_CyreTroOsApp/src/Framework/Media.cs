/*
 * Metadata model for media items: tags are process-wide objects, registered once by the tag groups
 * into TagManager's static tables. MediaMetadata keeps tag and value pairs in the order they were
 * added and finds them by tag reference. Initialising TagManager's static fields runs each group's
 * constructor, whose Tag calls register every name, so a tag's id is its place in that sequence.
 * MediaValue carries one or more strings plus an append flag that decides whether Add merges into
 * or replaces a tag's existing value. MediaDatum adds an id and type tags, and TagManager passes
 * datums to MediaDatumJson for their JSON form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A metadata key, e.g. "audio.title". Every tag manager hands out the same tag objects, so tags
    /// compare by reference.
    /// </summary>
    public interface ITag
    {
        /// <summary>
        /// For tags made by TagManager, Id is the tag's place in registration order, which
        /// TagManager's id indexer relies on.
        /// </summary>
        uint Id { get; }
        string Realm { get; }
        string Name { get; }
        string FullName { get; }
    }

    public interface IMediaValue
    {
        string Value { get; }
        IEnumerable<string> Values { get; }
    }

    /// <summary>
    /// Tag to value; the indexer gives null for a tag that has no value.
    /// </summary>
    public interface IMediaMetadata : IEnumerable<KeyValuePair<ITag, IMediaValue>>
    {
        IMediaValue this[ITag aTag] { get; }
    }

    /// <summary>
    /// An item of a media server or service: its id and the tags that say what kind of item it is.
    /// </summary>
    public interface IMediaDatum : IMediaMetadata
    {
        string Id { get; }
        IEnumerable<ITag> Type { get; }
    }

    public interface IMediaPresetIdentifier
    {
        string Id { get; }
    }

    /// <summary>
    /// An entry of a player's list (playlist track, radio preset, input, pin).
    /// </summary>
    public interface IMediaPreset : IMediaMetadata
    {
        uint Index { get; }
        bool Playing { get; }
        Task Play();
        IMediaPresetIdentifier CreateIdentifier();
    }

    internal class Tag : ITag
    {
        public Tag(uint aId, string aRealm, string aName)
        {
            Id = aId;
            Realm = aRealm;
            Name = aName;
        }

        public uint Id { get; }
        public string Realm { get; }
        public string Name { get; }
        /// <summary>
        /// Realm "audio" and name "title" give "audio.title", the key of TagManager's name lookup.
        /// </summary>
        public string FullName { get { return Realm + "." + Name; } }

        public override string ToString()
        {
            return FullName;
        }
    }

    /// <summary>
    /// A value with one or more strings; Value is the first. An appending value joins the values a
    /// metadata already holds for its tag instead of replacing them.
    /// </summary>
    public class MediaValue : IMediaValue
    {
        private readonly List<string> iValues;

        public MediaValue(string aValue, bool aAppend = false) : this(new[] { aValue }, aAppend)
        {
        }

        public MediaValue(IEnumerable<string> aValues, bool aAppend = false)
        {
            // The values are copied into a list here, so later changes to the caller's sequence do
            // not show.
            iValues = aValues.ToList();
            Append = aAppend;
        }

        public bool Append { get; }

        /// <summary>
        /// Null when there are no values.
        /// </summary>
        public string Value { get { return iValues.FirstOrDefault(); } }

        public IEnumerable<string> Values { get { return iValues; } }

        public override string ToString()
        {
            return Value;
        }
    }

    public class MediaMetadata : IMediaMetadata
    {
        private readonly List<KeyValuePair<ITag, IMediaValue>> iValues = new List<KeyValuePair<ITag, IMediaValue>>();

        public MediaMetadata()
        {
        }

        public MediaMetadata(IEnumerable<KeyValuePair<ITag, IMediaValue>> aMetadata)
        {
            // A null source gives empty metadata; entries go through Add, so repeats of a tag
            // merge or replace as Add decides.
            if (aMetadata != null)
            {
                foreach (var entry in aMetadata)
                {
                    Add(entry.Key, entry.Value);
                }
            }
        }

        public IMediaValue this[ITag aTag]
        {
            get
            {
                var index = IndexOf(aTag);
                return index < 0 ? null : iValues[index].Value;
            }
        }

        public void Add(ITag aTag, string aValue)
        {
            Add(aTag, new MediaValue(aValue));
        }

        public void Add(ITag aTag, string aValue, bool aAppend)
        {
            Add(aTag, new MediaValue(aValue, aAppend));
        }

        public void Add(ITag aTag, IMediaValue aValue)
        {
            // Example: Add(Artist, "A"), then Add(Artist, "B", true) leaves one entry with Values
            // "A", "B" and Value "A", and a later Add(Artist, "C") leaves only "C"; the entry
            // keeps its position either way.
            var index = IndexOf(aTag);
            if (index < 0)
            {
                // A new tag goes at the end, even with an appending value, which is stored with
                // its append flag as given.
                iValues.Add(new KeyValuePair<ITag, IMediaValue>(aTag, aValue));
            }
            else if (aValue is MediaValue value && value.Append)
            {
                // The merged value is built without the append flag; only MediaValue instances can
                // append, other IMediaValue types always replace.
                iValues[index] = new KeyValuePair<ITag, IMediaValue>(aTag, new MediaValue(iValues[index].Value.Values.Concat(value.Values)));
            }
            else
            {
                iValues[index] = new KeyValuePair<ITag, IMediaValue>(aTag, aValue);
            }
        }

        private int IndexOf(ITag aTag)
        {
            // Tags compare by reference, so a tag with the same name that is not the registered
            // object is not found; lookup is a linear scan.
            return iValues.FindIndex(e => e.Key == aTag);
        }

        public IEnumerator<KeyValuePair<ITag, IMediaValue>> GetEnumerator()
        {
            // Enumeration follows insertion order; adding during enumeration makes the List
            // enumerator throw.
            return iValues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Id and type tags are fixed at construction; tag values can still be added through Add.
    /// </summary>
    public class MediaDatum : MediaMetadata, IMediaDatum
    {
        private readonly ITag[] iType;

        public MediaDatum(string aId, params ITag[] aType)
        {
            Id = aId;
            // An explicit null for the type array becomes an empty one.
            iType = aType ?? new ITag[0];
        }

        /// <summary>
        /// The base constructor adds aMetadata's entries to this datum's own list, so later adds to
        /// either are not shared, though the value objects are.
        /// </summary>
        public MediaDatum(IMediaMetadata aMetadata, string aId, params ITag[] aType) : base(aMetadata)
        {
            Id = aId;
            iType = aType ?? new ITag[0];
        }

        public string Id { get; }

        public IEnumerable<ITag> Type { get { return iType; } }
    }

    /// <summary>
    /// Base of the tag groups; each group names its realm once and registers its tags through Tag.
    /// </summary>
    public class TagGroup
    {
        private readonly string iRealm;

        protected TagGroup(string aRealm)
        {
            iRealm = aRealm;
        }

        protected ITag Tag(string aName)
        {
            // Registers anew on each call, so constructing a group a second time throws on the
            // repeated full names.
            return TagManager.Register(iRealm, aName);
        }
    }

    public class AudioTags : TagGroup
    {
        internal AudioTags() : base("audio")
        {
            // Ids within the group follow the order of these assignments.
            Album = Tag("album"); AlbumArtist = Tag("albumartist"); AlbumArtworkCodec = Tag("albumartworkcodec");
            AlbumArtworkFilename = Tag("albumartworkfilename"); AlbumDiscs = Tag("albumdiscs"); AlbumGenre = Tag("albumgenre");
            AlbumTitle = Tag("albumtitle"); AlbumYear = Tag("albumyear"); Artist = Tag("artist"); Artwork = Tag("artwork");
            Availability = Tag("availability"); Bitdepth = Tag("bitdepth"); Bitrate = Tag("bitrate"); Book = Tag("book");
            Bpm = Tag("bpm"); Channels = Tag("channels"); Codec = Tag("codec"); Composer = Tag("composer"); Conductor = Tag("conductor");
            Description = Tag("description"); Disc = Tag("disc"); Duration = Tag("duration"); Episode = Tag("episode");
            Favourited = Tag("favourited"); Genre = Tag("genre"); Grouping = Tag("grouping"); Language = Tag("language");
            Location = Tag("location"); Lyrics = Tag("lyrics"); Mix = Tag("mix"); Playlist = Tag("playlist"); Podcast = Tag("podcast");
            Samplerate = Tag("samplerate"); Title = Tag("title"); Track = Tag("track"); Tracks = Tag("tracks"); Type = Tag("type");
            Uri = Tag("uri"); Weight = Tag("weight"); Year = Tag("year");
        }

        public ITag Album { get; } public ITag AlbumArtist { get; } public ITag AlbumArtworkCodec { get; }
        public ITag AlbumArtworkFilename { get; } public ITag AlbumDiscs { get; } public ITag AlbumGenre { get; }
        public ITag AlbumTitle { get; } public ITag AlbumYear { get; } public ITag Artist { get; } public ITag Artwork { get; }
        public ITag Availability { get; } public ITag Bitdepth { get; } public ITag Bitrate { get; } public ITag Book { get; }
        public ITag Bpm { get; } public ITag Channels { get; } public ITag Codec { get; } public ITag Composer { get; } public ITag Conductor { get; }
        public ITag Description { get; } public ITag Disc { get; } public ITag Duration { get; } public ITag Episode { get; }
        public ITag Favourited { get; } public ITag Genre { get; } public ITag Grouping { get; } public ITag Language { get; }
        public ITag Location { get; } public ITag Lyrics { get; } public ITag Mix { get; } public ITag Playlist { get; } public ITag Podcast { get; }
        public ITag Samplerate { get; } public ITag Title { get; } public ITag Track { get; } public ITag Tracks { get; } public ITag Type { get; }
        public ITag Uri { get; } public ITag Weight { get; } public ITag Year { get; }
    }

    public class ContainerTags : TagGroup
    {
        internal ContainerTags() : base("container")
        {
            Artwork = Tag("artwork"); Description = Tag("description"); Title = Tag("title");
        }

        public ITag Artwork { get; } public ITag Description { get; } public ITag Title { get; }
    }

    public class PlaylistTags : TagGroup
    {
        internal PlaylistTags() : base("playlist")
        {
            AddTo = Tag("addto"); Delete = Tag("delete"); LastModified = Tag("lastmodified"); Playlist = Tag("playlist");
            PlaylistTitle = Tag("playlisttitle"); RemoveFrom = Tag("removefrom"); Title = Tag("title"); Tracks = Tag("tracks");
        }

        public ITag AddTo { get; } public ITag Delete { get; } public ITag LastModified { get; } public ITag Playlist { get; }
        public ITag PlaylistTitle { get; } public ITag RemoveFrom { get; } public ITag Title { get; } public ITag Tracks { get; }
    }

    public class RadioTags : TagGroup
    {
        internal RadioTags() : base("radio")
        {
            Network = Tag("network"); Show = Tag("show"); Slogan = Tag("slogan"); Station = Tag("station");
        }

        public ITag Network { get; } public ITag Show { get; } public ITag Slogan { get; } public ITag Station { get; }
    }

    public class BrowseTags : TagGroup
    {
        internal BrowseTags() : base("browse")
        {
            Favourites = Tag("favourites"); Featured = Tag("featured"); Link = Tag("link"); New = Tag("new"); Rising = Tag("rising");
        }

        public ITag Favourites { get; } public ITag Featured { get; } public ITag Link { get; } public ITag New { get; } public ITag Rising { get; }
    }

    public class PinsTags : TagGroup
    {
        internal PinsTags() : base("pins")
        {
            Mode = Tag("mode"); Shuffle = Tag("shuffle"); Title = Tag("title"); Type = Tag("type"); Uri = Tag("uri");
        }

        public ITag Mode { get; } public ITag Shuffle { get; } public ITag Title { get; } public ITag Type { get; } public ITag Uri { get; }
    }

    public class SystemTags : TagGroup
    {
        internal SystemTags() : base("system")
        {
            Folder = Tag("folder");
        }

        public ITag Folder { get; }
    }

    public class GlobalTags : TagGroup
    {
        internal GlobalTags() : base("global")
        {
            Hash = Tag("hash");
        }

        public ITag Hash { get; }
    }

    public interface ITagManager
    {
        AudioTags Audio { get; }
        ContainerTags Container { get; }
        PlaylistTags Playlist { get; }
        RadioTags Radio { get; }
        BrowseTags Browse { get; }
        PinsTags Pins { get; }
        SystemTags System { get; }
        GlobalTags Global { get; }
        ITag this[uint aId] { get; }
        ITag this[string aFullName] { get; }
        string SerializeDatum(IMediaDatum aDatum);
        string SerializeDatums(IEnumerable<IMediaDatum> aDatums);
        IMediaDatum DeserializeDatum(string aJson);
        IList<IMediaDatum> DeserializeDatums(string aJson);
    }

    /// <summary>
    /// The tags, by group, by id and by full name, and the JSON form of datums.
    /// </summary>
    public class TagManager : ITagManager
    {
        /// <summary>
        /// The lock and tables must stay declared before the groups: static initialisers run in
        /// textual order, and each group's constructor calls Register, which needs them already
        /// made.
        /// </summary>
        private static readonly object kLock = new object();
        private static readonly List<ITag> kTags = new List<ITag>();
        private static readonly Dictionary<string, ITag> kTagsByName = new Dictionary<string, ITag>();
        /// <summary>
        /// Constructing these groups fills the tables; the order of these fields fixes the ids,
        /// audio first and global last.
        /// </summary>
        private static readonly AudioTags kAudio = new AudioTags();
        private static readonly ContainerTags kContainer = new ContainerTags();
        private static readonly PlaylistTags kPlaylist = new PlaylistTags();
        private static readonly RadioTags kRadio = new RadioTags();
        private static readonly BrowseTags kBrowse = new BrowseTags();
        private static readonly PinsTags kPins = new PinsTags();
        private static readonly SystemTags kSystem = new SystemTags();
        private static readonly GlobalTags kGlobal = new GlobalTags();

        internal static ITag Register(string aRealm, string aName)
        {
            lock (kLock)
            {
                // The id is the count before the add, so ids run 0, 1, 2 and so on without gaps
                // and index kTags directly.
                var tag = new Tag((uint)kTags.Count, aRealm, aName);
                kTags.Add(tag);
                // A repeated full name throws here from Dictionary.Add.
                kTagsByName.Add(tag.FullName, tag);
                return tag;
            }
        }

        /// <summary>
        /// Every TagManager instance returns the same static groups, so tags from any manager are
        /// the same objects.
        /// </summary>
        public AudioTags Audio { get { return kAudio; } }
        public ContainerTags Container { get { return kContainer; } }
        public PlaylistTags Playlist { get { return kPlaylist; } }
        public RadioTags Radio { get { return kRadio; } }
        public BrowseTags Browse { get { return kBrowse; } }
        public PinsTags Pins { get { return kPins; } }
        public SystemTags System { get { return kSystem; } }
        public GlobalTags Global { get { return kGlobal; } }

        public ITag this[uint aId]
        {
            // An id beyond the registered tags gives null.
            get { return aId < kTags.Count ? kTags[(int)aId] : null; }
        }

        public ITag this[string aFullName]
        {
            get
            {
                ITag tag;
                // "audio.title" gives Audio.Title; an unknown name gives null, while a null name
                // throws from TryGetValue.
                return kTagsByName.TryGetValue(aFullName, out tag) ? tag : null;
            }
        }

        public string SerializeDatum(IMediaDatum aDatum)
        {
            return MediaDatumJson.Serialize(aDatum);
        }

        public string SerializeDatums(IEnumerable<IMediaDatum> aDatums)
        {
            return MediaDatumJson.Serialize(aDatums);
        }

        public IMediaDatum DeserializeDatum(string aJson)
        {
            return MediaDatumJson.Deserialize(this, aJson);
        }

        public IList<IMediaDatum> DeserializeDatums(string aJson)
        {
            return MediaDatumJson.DeserializeList(this, aJson);
        }
    }
}
