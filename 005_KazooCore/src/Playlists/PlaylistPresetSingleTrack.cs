/*
 * Playlist entry for a preset shown as a standalone track; it adds nothing to the shared preset
 * item behaviour.
 */
using CyreTro.Os.App;

namespace Kazoo.Core.Playlists
{
    public class PlaylistPresetSingleTrack : PlaylistMediaPresetItem, IPlaylistSingleTrack
    {
        public PlaylistPresetSingleTrack(IPlaylistViewModel aPlaylistViewModel, IMediaPreset aMediaPreset, int aGroupIndex)
            : base(aPlaylistViewModel, aMediaPreset, aGroupIndex)
        {
        }
    }
}
