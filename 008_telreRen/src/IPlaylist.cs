/*
 * Playlists hold their tracks and serialize through PlaylistConvertor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace telreRen
{
    [JsonConverter(typeof(PlaylistConvertor))]
    public interface IPlaylist : IOrderedMetadataStorageItem
    {
        IEnumerable<ITrack> Tracks { get; }
    }
}
