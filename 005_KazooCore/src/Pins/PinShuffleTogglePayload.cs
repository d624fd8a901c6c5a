/*
 * Bundles a pin's index, its preset and a new shuffle state into one object. All three are set in
 * the constructor and are read-only to outside code.
 */
using CyreTro.Os.App;

namespace Kazoo.Core.Pins
{
    public class PinShuffleTogglePayload
    {
        public PinShuffleTogglePayload(uint index, IMediaPreset pin, bool newShuffleState)
        {
            Index = index;
            Pin = pin;
            NewShuffleState = newShuffleState;
        }

        public uint Index { get; private set; }
        public IMediaPreset Pin { get; private set; }
        public bool NewShuffleState { get; private set; }
    }
}
