/*
 * Artist contract with album counts, artwork and biography. Picture is its only settable member,
 * and GetSimilar returns a task that yields a snapshot of other artists.
 */
using CyreTro.MediaEndpoint.Support;
using System.Threading.Tasks;

namespace CyreTro.Qobuz
{
    public interface IArtist
    {
        string                     Id                          { get; }
        uint                       AlbumsCount                 { get; }
        string                     Slug                        { get; }
        string                     Name                        { get; }
        IImagePack                 Image                       { get; }
        IBiography                 Biography                   { get; }
        string                     Picture                     { get; set;  }
        uint                       AlbumsAsPrimaryComposerCount{ get; }
        uint                       AlbumsAsPrimaryArtistCount  { get; }

        /// <summary>
        /// Returns a task, so callers await the snapshot rather than reading it at once.
        /// </summary>
        Task<ISnapshot<IArtist>> GetSimilar();
    }
}
