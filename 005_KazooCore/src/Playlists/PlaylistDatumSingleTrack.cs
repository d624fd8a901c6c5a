/*
 * Playlist entry for a single track that adds nothing to its base and passes every constructor
 * argument straight through.
 */
namespace Kazoo.Core.Playlists
{
    public class PlaylistDatumSingleTrack : PlaylistMediaDatumItem, IPlaylistSingleTrack
    {
        public PlaylistDatumSingleTrack(IPlaylistViewModel aPlaylistViewModel, IMediaDatumItem aMediaDatumItem, int aGroupIndex, uint aPosition) 
            : base(aPlaylistViewModel, aMediaDatumItem, aGroupIndex, aPosition)
        {

        }
    }
}
