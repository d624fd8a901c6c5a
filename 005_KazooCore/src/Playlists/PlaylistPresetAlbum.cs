/*
 * Shows a preset as an album header in the playlist, carrying the album name as its group header,
 * a list of track presets and a link back to the owning playlist view model. The constructor
 * applies the initial selection and then raises change notices for Selected, LastSelected and
 * IsActive.
 */
using System.Collections.Generic;
using CyreTro.Os.App;

namespace Kazoo.Core.Playlists
{
    public class PlaylistPresetAlbum : PlaylistMediaPresetItem, IPlaylistAlbum
    {
        public PlaylistPresetAlbum(IPlaylistViewModel aPlaylistViewModel, IMediaPreset aMediaPreset, ITagManager aTagManager, string aAlbumName, int aGroupIndex, bool aChecked)
            : base(aPlaylistViewModel, aMediaPreset, aGroupIndex)
        {
            Tracks = new List<IMediaPreset>();

            iTagManager = aTagManager;
            iGroupHeader = aAlbumName;
            GroupIndex = aGroupIndex;
            Selected = aChecked;

            RaisePropertyChanged(() => Selected);
            RaisePropertyChanged(() => LastSelected);
            RaisePropertyChanged(() => IsActive);
        }

        public List<IMediaPreset> Tracks { get; set; }
        /// <summary>
        /// Counts the Tracks list as it currently stands; it starts empty.
        /// </summary>
        public int TrackCount { get { return Tracks.Count; } }
        public string GroupHeader { get { return iGroupHeader; } }
        public IPlaylistViewModel Parent { get { return iPlaylistViewModel; } }

        private ITagManager iTagManager;
        private string iGroupHeader;
    }
}
