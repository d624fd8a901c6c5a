/*
 * Read-only album contract covering identity, artwork, label, genre, artist and composer, rights
 * flags and audio quality, plus the streaming flag and start date it inherits from IStreamable.
 */
namespace CyreTro.Qobuz
{
    public interface IAlbum : IStreamable
    {
        uint            NumberOfTracks       { get; }
        IGenre          Genre                { get; }
        IImagePack      Image                { get; }
        uint            MediaCount           { get; }
        IRecordLabel    RecordLabel          { get; }
        /// <summary>
        /// Id and QobuzId are separate string members; neither is derived from the other here.
        /// </summary>
        string          Id                   { get; }
        string          ReleasedAt           { get; }
        uint            Duration             { get; }
        string          Title                { get; }
        IArtist         Artist               { get; }
        string          QobuzId              { get; }
        float           Popularity           { get; }
        bool            Purchasable          { get; }
        bool            Previewable          { get; }
        bool            Sampleable           { get; }
        bool            Downloadable         { get; }
        bool            Displayable          { get; }
        /// <summary>
        /// Typed as a string here, while ITrack.PurchasableAt is an int, so callers cannot compare
        /// the two directly.
        /// </summary>
        string          PurchasableAt        { get; }
        string          ArtistName           { get; }
        IArtist         Composer             { get; }
        string          Description          { get; }
        string          Copyright            { get; }
        string          ProductUrl           { get; }
        string          Url                  { get; }
        string          Slug                 { get; }
        string          RelativeUrl          { get; }
        /// <summary>
        /// Sample rate and bit depth are strings, not numbers, so parse them before comparing
        /// quality.
        /// </summary>
        string          MaxSampleRate        { get; }
        string          MaxBitDepth          { get; }
        bool            HiRes                { get; }
        bool            HiResPurchased       { get; }
    }
}
