using System;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

namespace Kazoo.Core.Playlists
{
    /// <summary>
    /// A media datum at a place in a list (Index counts from 1).
    /// </summary>
    public interface IMediaDatumItem
    {
        IMediaDatum MediaDatum { get; }
        uint Index { get; }
        IMediaMetadata Metadata { get; }
    }

    /// <summary>
    /// A list row for a media datum; a plain datum cannot be favourited.
    /// </summary>
    public class MediaDatumItem : MvxNotifyPropertyChanged, IMediaDatumItem, IDisposable
    {
        public MediaDatumItem(IMediaDatum aMediaDatum, uint aIndex)
        {
            MediaDatum = aMediaDatum;
            Index = aIndex;
        }

        public IMediaDatum MediaDatum { get; private set; }
        public uint Index { get; private set; }
        public IMediaMetadata Metadata { get { return MediaDatum; } }
        public virtual bool CanFavourite { get { return false; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool aDisposing)
        {
        }
    }
}
