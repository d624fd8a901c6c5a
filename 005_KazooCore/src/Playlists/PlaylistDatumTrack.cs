/*
 * Playlist entry for a track that only forwards its constructor arguments to the base and keeps no
 * state of its own.
 */
namespace Kazoo.Core.Playlists
{
    public class PlaylistDatumTrack : PlaylistMediaDatumItem, IPlaylistTrack
    {
        public PlaylistDatumTrack(IPlaylistViewModel aPlaylistViewModel, IMediaDatumItem aMediaDatumItem, int aGroupIndex, uint aPosition) 
            : base(aPlaylistViewModel, aMediaDatumItem, aGroupIndex, aPosition)
        {

        }
    }
}
