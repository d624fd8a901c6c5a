using System;
using CyreTro.Os.App;

namespace Kazoo.Core.Pins
{
    /// <summary>
    /// A pin slot chosen in the pins view: its position and the pin in it (null for an empty slot).
    /// </summary>
    public class PinSwapEntry
    {
        public PinSwapEntry(int index, IMediaPreset pin)
        {
            Index = index;
            Pin = pin;
        }

        public int Index { get; private set; }
        public IMediaPreset Pin { get; private set; }
    }

    /// <summary>
    /// The two slots whose pins are to be exchanged.
    /// </summary>
    public class PinSwapPayload : Tuple<PinSwapEntry, PinSwapEntry>
    {
        public PinSwapPayload(int index1, IMediaPreset pin1, int index2, IMediaPreset pin2)
            : base(new PinSwapEntry(index1, pin1), new PinSwapEntry(index2, pin2))
        {
        }
    }
}
