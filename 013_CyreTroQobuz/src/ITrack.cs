/*
 * Read-only track contract that links to its album, composer and performer, with its position on
 * the medium, rights flags and audio quality.
 */
namespace CyreTro.Qobuz
{
    public interface ITrack : IStreamable
    {
        string Id      { get; }
        IArtist  Composer { get; }
        /// <summary>
        /// Performers is a single string, separate from the Performer artist object.
        /// </summary>
        string Performers { get; }
        IAlbum Album { get; }
        IArtist   Performer { get; }

        uint     Duration        { get; }
        string   Title           { get; }
        string   Copyright       { get; }
        uint     MediaNumber     { get; }
        uint     TrackNumber     { get; }
        string   Version         { get; }
        bool     Purchasable     { get; }
        bool     Previewable     { get; }
        bool     Sampleable      { get; }
        bool     Downloadable    { get; }
        bool     Displayable     { get; }
        int      PurchasableAt   { get; }
        /// <summary>
        /// AlbumName and ArtistName are flattened names, so callers need not walk Album or
        /// Performer.
        /// </summary>
        string   AlbumName       { get; }
        string   ArtistName      { get; }
        string MaxSampleRate { get; }
        string MaxBitDepth { get; }
        bool HiRes { get; }
        bool HiResPurchased { get; }
    }
}
