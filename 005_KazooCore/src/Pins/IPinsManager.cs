using System;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace Kazoo.Core.Pins
{
    /// <summary>
    /// The current room's pins: their state and snapshots, and the pin actions (PinsManager).
    /// </summary>
    public interface IPinsManager
    {
        IWatchable<PinsState> State { get; }
        IWatchable<IWatchableSnapshot<IMediaPreset>> Snapshot { get; }
        IWatchable<IWatchableSnapshot<IMediaPreset>> SnapshotSparse { get; }
        void SetEditMode(bool editMode);
        void InvokePin(IMediaPreset pin);
        void DeletePin(uint id);
        void SwapPins(uint index1, uint id1, uint index2, uint id2);
        void SetPin(uint index, string mode, string type, string uri, string title, string description, bool shuffle, string artworkUri);
        bool CanPin(IMediaMetadata metadata);
    }

    /// <summary>
    /// The pin rules a screen applies before it asks the manager (PinsController).
    /// </summary>
    public interface IPinsController : IDisposable
    {
        bool CanPin(IMediaMetadata metadata);
        bool CanPinToDevice(IMediaMetadata metadata);
        bool CanPinToAccount(IMediaMetadata metadata);
        bool CanShuffle(IMediaMetadata metadataToPin);
        void SetPin(uint index, IMediaMetadata metadataToPin, bool shuffle);
        bool CanSwap(PinSwapPayload payload);
        void Swap(PinSwapPayload payload);
        void DeletePins(IEnumerable<IMediaPreset> pinsToDelete);
    }

    /// <summary>
    /// One published state of the room's pins; a change publishes a new instance.
    /// </summary>
    public class PinsState
    {
        /// <summary>
        /// Before any room is known: subscribing, unavailable, no counts and no modes.
        /// </summary>
        public PinsState()
            : this(true, false, false, new PinCountState(0, 0, 0, 0), false, false, new string[0], string.Empty)
        {
        }

        public PinsState(bool subscribing, bool available, bool editMode, PinCountState countState, bool accountPinsAvailable, bool cloudConnected, IEnumerable<string> supportedModes, string subscribedUdn)
        {
            Subscribing = subscribing;
            Available = available;
            EditMode = editMode;
            CountState = countState;
            AccountPinsAvailable = accountPinsAvailable;
            CloudConnected = cloudConnected;
            SupportedModes = supportedModes;
            SubscribedUdn = subscribedUdn;
        }

        public bool Subscribing { get; private set; }
        public bool Available { get; private set; }
        public bool EditMode { get; private set; }
        public PinCountState CountState { get; private set; }
        public bool AccountPinsAvailable { get; private set; }
        public bool CloudConnected { get; private set; }
        public IEnumerable<string> SupportedModes { get; private set; }
        public string SubscribedUdn { get; private set; }
    }
}
