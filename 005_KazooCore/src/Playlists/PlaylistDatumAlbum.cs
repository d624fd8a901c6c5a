/*
 * Represents one album group in a playlist. It keeps the album name as a fixed group header and
 * starts with an empty track list for callers to fill. Its selected state is set from the checked
 * flag at construction.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Kazoo.Core.Playlists
{
    public class PlaylistDatumAlbum : PlaylistMediaDatumItem, IPlaylistAlbum
    {
        private readonly string iGroupHeader;

        public PlaylistDatumAlbum(IPlaylistViewModel aPlaylistViewModel, IMediaDatumItem aMediaDatum, string aAlbumName, int aGroupIndex, bool aChecked, uint aPosition) 
            : base(aPlaylistViewModel, aMediaDatum, aGroupIndex, aPosition)
        {
            Tracks = new List<IMediaDatumItem>();
            iGroupHeader = aAlbumName;
            GroupIndex = aGroupIndex;
            Selected = aChecked;
            // Raises a Selected change right after the value is set, so listeners learn the
            // initial checked state.
            RaisePropertyChanged(new PropertyChangedEventArgs("Selected"));
        }

        public List<IMediaDatumItem> Tracks { get; set; }
        public int TrackCount
        {
            get
            {
                // Counts whatever list Tracks holds now; the setter is public, so replacing the
                // list changes this count.
                return Tracks.Count;
            }
        }

        public string GroupHeader
        {
            get { return iGroupHeader; }
        }

        public IPlaylistViewModel Parent { get { return iPlaylistViewModel; } }
    }
}
