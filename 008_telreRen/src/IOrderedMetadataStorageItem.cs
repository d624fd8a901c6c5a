/*
 * A stored ordered item that also exposes its media datum.
 */
using CyreTro.Os.App;

namespace telreRen
{
    public interface IOrderedMetadataStorageItem : IOrderedStorageItem
    {
        IMediaDatum MediaDatum { get; }
    }
}
