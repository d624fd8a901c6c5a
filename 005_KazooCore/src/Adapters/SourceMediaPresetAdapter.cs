using System;
using System.Threading.Tasks;
using CyreTro.Os.App;
using CyreTro.Os.App.Pins;

namespace Kazoo.Core.Adapters
{
    /// <summary>
    /// A room's source (an input) seen as a preset: its title and artwork (naming the input's
    /// system name), and the pin tags of a source pin for the source's device; playing it selects
    /// the source.
    /// </summary>
    public class SourceMediaPresetAdapter : MediaMetadata, IMediaPreset
    {
        private readonly ITopologySource iSource;

        public SourceMediaPresetAdapter(ITopologySource aSource, bool aPlaying, bool aSelected)
        {
            iSource = aSource;
            Playing = aPlaying;
            Selected = aSelected;

            var tagManager = new TagManager();
            var systemName = "systemName=" + PinHelpers.EncodeUrl(aSource.SystemName ?? string.Empty);
            var mode = EPinMode.Source.ToModeString();
            Add(tagManager.Audio.Title, aSource.Name);
            Add(tagManager.Audio.Artwork, mode + "://" + aSource.Type + "?" + systemName);
            Add(tagManager.Pins.Mode, mode);
            Add(tagManager.Pins.Type, aSource.Type);
            Add(tagManager.Pins.Uri, mode + "://" + aSource.Type + "?" + PinHelpers.kUdn + "=" + aSource.Device?.Udn + "&" + systemName + "&version=1");
        }

        public uint Index { get { return iSource.Index; } }
        public bool Playing { get; private set; }
        public bool Selected { get; private set; }

        public Task Play()
        {
            return iSource.Group.SetSourceIndex(iSource.Index);
        }

        public IMediaPresetIdentifier CreateIdentifier()
        {
            return new Identifier(iSource.Index.ToString());
        }

        private class Identifier : IMediaPresetIdentifier
        {
            public Identifier(string aId)
            {
                Id = aId;
            }

            public string Id { get; private set; }
        }
    }
}
