/*
 * A track knows its owning playlist; serialized through TrackConvertor.
 */
using Newtonsoft.Json;

namespace telreRen
{
    [JsonConverter(typeof(TrackConvertor))]
    public interface ITrack : IOrderedMetadataStorageItem
    {
        IPlaylist Playlist { get; }
    }
}
