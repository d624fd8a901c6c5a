/*
 * Lists the ways playlists can be ordered; only last-modified exists.
 */
namespace telreRen
{
    public enum EPlaylistOrdering
    {
        LastModified
    }
}
