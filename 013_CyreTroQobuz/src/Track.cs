/*
 * Json.NET target for a track that also serves as an ITrack. Nested JSON objects land in the
 * *Internal properties and are exposed through the interface-typed getters. The raw signed
 * duration is clamped into the unsigned Duration. Deserialize only records the client on the
 * track.
 */
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    internal class Track : ITrack, IDeserializable<QobuzClient>
    {
        public string             Id              { get; set; }
        /// <summary>
        /// Expression-bodied views over the concrete Artist and Album properties below, which carry
        /// the JSON keys; they return null when the key was absent.
        /// </summary>
        public IArtist            Composer        => ComposerInternal;
        public string             Performers      { get; set; }
        public IAlbum             Album           => AlbumInternal;
        public IArtist            Performer       => PerformerInternal;
        public string             Title           { get; set; }
        public string             Copyright       { get; set; }
        [JsonProperty(PropertyName = "media_number")]
        public uint MediaNumber { get; set; }
        [JsonProperty(PropertyName = "track_number")]
        public uint TrackNumber { get; set; }
        public string             Version         { get; set; }
        public bool               Purchasable     { get; set; }
        public bool               Previewable     { get; set; }
        public bool               Sampleable      { get; set; }
        public bool               Downloadable    { get; set; }
        public bool               Displayable     { get; set; }
        public int                PurchasableAt   { get; set; }
        /// <summary>
        /// Clamps the raw value at zero: a duration of -5 or 0 returns 0, while 245 returns 245
        /// unchanged.
        /// </summary>
        public uint Duration
        {
            get
            {
                if (DurationInternal <= 0)
                {
                    return 0;
                }
                else
                {
                    return (uint) DurationInternal;
                }
            }
        }
        /// <summary>
        /// Returns an empty string when the track has no album, otherwise the album's title.
        /// </summary>
        public string             AlbumName
        {
            get
            {
                if (Album == null)
                {
                    return string.Empty;
                }

                return Album.Title;
            }
        }
        /// <summary>
        /// Same pattern for the performer: an empty string without one, otherwise its name.
        /// </summary>
        public string             ArtistName
        {
            get
            {
                if (Performer == null)
                {
                    return string.Empty;
                }

                return Performer.Name;
            }
        }
        /// <summary>
        /// Maps the JSON key "streamable" onto the IStreamable flag name.
        /// </summary>
        [JsonProperty(PropertyName = "streamable")]
        public bool AllowStreaming    { get; set; }

        [JsonProperty(PropertyName = "streamable_at")]
        public long StreamStartDate { get; set; }

        [JsonProperty(PropertyName = "composer")]
        public Artist ComposerInternal { get; set; }

        [JsonProperty(PropertyName = "album")]
        public Album AlbumInternal { get; set; }

        [JsonProperty(PropertyName = "performer")]
        public Artist PerformerInternal { get; set; }

        /// <summary>
        /// Kept signed so a negative value deserializes without error; Duration exposes the clamped
        /// form.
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

        public QobuzClient Client { get; set; }

        /// <summary>
        /// IDeserializable hook; it stores the client only and does not pass it to the nested album
        /// or artists.
        /// </summary>
        public void Deserialize(QobuzClient aClient)
        {
            Client = aClient;
        }

        public override string ToString() => $"Track ({Title})";
    }
}
