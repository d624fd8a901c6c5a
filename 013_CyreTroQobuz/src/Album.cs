/*
 * Models an album read from JSON with Newtonsoft.Json. Properties with attributes map snake_case
 * keys, and the rest match by property name. Nested objects go into the concrete *Internal
 * properties. The interface properties only hand those back, so they are null when a key is
 * absent. Deserialize stores the client on the album, but nothing in this class reads it.
 */
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    class Album : IAlbum, IStreamable, IDeserializable<QobuzClient>
    {
        [JsonProperty(PropertyName = "tracks_count")]
        public uint NumberOfTracks { get; set; }

        public IGenre Genre
        {
            get
            {
                return GenreInternal;
            }
        }

        public IImagePack Image
        {
            get
            {
                return ImageInternal;
            }
        }

        [JsonProperty(PropertyName = "media_count")]
        public uint MediaCount { get; set; }

        public IRecordLabel RecordLabel
        {
            get
            {
                return RecordLabelInternal;
            }
        }

        public string Id { get; set; }

        [JsonProperty(PropertyName = "released_at")]
        public string ReleasedAt { get; set; }

        public string Title { get; set; }
        public string Description { get; set; }

        public IArtist Artist
        {
            get
            {
                return ArtistInternal;
            }
        }

        [JsonProperty(PropertyName = "qobuz_id")]
        public string QobuzId { get; set; }
        public float Popularity { get; set; }
        public bool Purchasable { get; set; }
        public bool Previewable { get; set; }
        public bool Sampleable { get; set; }
        public bool Downloadable { get; set; }
        public bool Displayable { get; set; }
        public string PurchasableAt { get; set; }

        /// <summary>
        /// Returns an empty string when no artist object was deserialized. An artist that is
        /// present but has no name still yields null.
        /// </summary>
        public string ArtistName
        {
            get
            {
                if (ArtistInternal == null)
                {
                    return string.Empty;
                }

                return ArtistInternal.Name;
            }
        }

        public IArtist Composer
        {
            get
            {
                return ComposerInternal;
            }
        }

        public string Copyright { get; set; }

        [JsonProperty(PropertyName = "product_url")]
        public string ProductUrl { get; set; }

        public string Url { get; set; }
        public string Slug { get; set; }

        [JsonProperty(PropertyName = "relative_url")]
        public string RelativeUrl { get; set; }

        /// <summary>
        /// Clamps the signed JSON duration to a non-negative value: -5 or 0 gives 0, and 245 gives
        /// 245. Without the check, -5 would wrap to 4294967291 in the uint cast.
        /// </summary>
        public uint Duration
        {
            get
            {
                if (DurationInternal <= 0)
                {
                    return 0;
                }

                return (uint)DurationInternal;
            }
        }

        [JsonProperty(PropertyName = "streamable")]
        public bool AllowStreaming { get; set; }

        [JsonProperty(PropertyName = "streamable_at")]
        public long StreamStartDate { get; set; }

        public QobuzClient Client { get; set; }

        /// <summary>
        /// Only records the client, so Album.Client stays null until this is called.
        /// </summary>
        public void Deserialize(QobuzClient aClient)
        {
            Client = aClient;
        }

        /// <summary>
        /// These concrete targets for the nested JSON objects are needed because Newtonsoft cannot
        /// create interface types on its own. The interface getters above expose them.
        /// </summary>
        [JsonProperty(PropertyName = "genre")]
        public Genre GenreInternal { get; set; }

        [JsonProperty(PropertyName = "image")]
        public ImagePack ImageInternal { get; set; }

        [JsonProperty(PropertyName = "label")]
        public RecordLabel RecordLabelInternal { get; set; }

        [JsonProperty(PropertyName = "artist")]
        public Artist ArtistInternal { get; set; }

        [JsonProperty(PropertyName = "composer")]
        public Artist ComposerInternal { get; set; }

        /// <summary>
        /// Holds the raw signed value; read Duration for the clamped one.
        /// </summary>
        [JsonProperty(PropertyName = "duration")]
        public int DurationInternal { get; set; }

        [JsonProperty(PropertyName = "maximum_sampling_rate")]
        public string MaxSampleRate { get; set; }

        [JsonProperty(PropertyName = "maximum_bit_depth")]
        public string MaxBitDepth { get; set; }

        [JsonProperty(PropertyName = "hires")]
        public bool HiRes { get; set; }

        [JsonProperty(PropertyName = "hires_purchased")]
        public bool HiResPurchased { get; set; }
    }
}
