using System.Globalization;
using System.Linq;

using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace telreRen
{
    /// <summary>
    /// Makes the browse datums of playlists and tracks: the stored datum, which already carries its
    /// browse id, with the item's last-modified time added.
    /// </summary>
    internal class PlaylistsMediaDatumFactory
    {
        private readonly ITagManager iTagManager;

        public PlaylistsMediaDatumFactory(ITagManager aTagManager, IBrowseTreeSupport aSupport)
        {
            iTagManager = aTagManager;
            Support = aSupport;
        }

        public IBrowseTreeSupport Support { get; private set; }

        public IMediaDatum Create<T>(T aItem) where T : IOrderedMetadataStorageItem
        {
            var datum = new MediaDatum(aItem.MediaDatum, aItem.MediaDatum.Id, aItem.MediaDatum.Type.ToArray());
            datum.Add(iTagManager.Playlist.LastModified, aItem.LastModified.ToString("o", CultureInfo.InvariantCulture));
            return datum;
        }
    }
}
