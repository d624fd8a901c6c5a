using System;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// A row over one media preset (an input, a radio station, a playlist entry).
    /// </summary>
    public interface IMediaPresetItem : IDisposable
    {
        IMediaMetadata Metadata { get; }
    }

    public interface IPinnableMediaPresetItem : IMediaPresetItem, IPinnable
    {
    }

    /// <summary>
    /// Shows a preset's metadata and whether it is playing; Play plays it on its room.
    /// </summary>
    public class MediaPresetItem : MvxNotifyPropertyChanged, IMediaPresetItem
    {
        private readonly IMediaPreset iPreset;

        public MediaPresetItem(IMediaPreset aPreset)
        {
            iPreset = aPreset;
        }

        public IMediaPreset MediaPreset => iPreset;
        public IMediaMetadata Metadata => iPreset;
        public uint Index => iPreset.Index;
        public bool Playing => iPreset.Playing;
        public bool Buffering => false;
        public virtual bool Selected { get; set; }
        public bool LastSelected => false;
        public bool IsActive => Playing || Buffering;

        public void Play()
        {
            iPreset.Play();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
