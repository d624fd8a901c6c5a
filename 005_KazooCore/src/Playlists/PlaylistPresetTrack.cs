/*
 * Playlist entry for a preset shown as a track within an album, keeping the album metadata given
 * at construction and exposing it through Album.
 */
using CyreTro.Os.App;

namespace Kazoo.Core.Playlists
{
    public class PlaylistPresetTrack : PlaylistMediaPresetItem, IPlaylistTrack
    {
        public PlaylistPresetTrack(IPlaylistViewModel aPlaylistViewModel, IMediaPreset aMediaPreset, int aGroupIndex, IMediaMetadata aAlbum)
            : base(aPlaylistViewModel, aMediaPreset, aGroupIndex)
        {
            iAlbum = aAlbum;
        }
        
        public IMediaMetadata Album { get { return iAlbum; } }

        private IMediaMetadata iAlbum;
    }
}
