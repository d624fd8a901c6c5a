using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;

namespace Kazoo.Core.Pins.ViewModels
{
    /// <summary>
    /// The pins screen: the room's pins, edit mode, and the selection that can be deleted or
    /// swapped.
    /// </summary>
    public interface IPinsViewModel
    {
        bool IsAvailable { get; }
        bool HasRoom { get; }
        bool EditMode { get; }
        int NumberToDelete { get; }
        uint DevicePinCount { get; }
        uint DevicePinsMax { get; }
        uint AccountPinCount { get; }
        uint AccountPinsMax { get; }
        IMvxCommand<bool> CommandSetEditMode { get; }
        IMvxCommand<IMediaPreset> CommandSelectPin { get; }
        IMvxCommand<PinSwapEntry> CommandIndexSelected { get; }
        IMvxCommand<PinSwapEntry> CommandIndexDeselected { get; }
        IMvxCommand CommandDeleteSelected { get; }
        IMvxCommand CommandSwapSelected { get; }
        IMvxCommand<PinShuffleTogglePayload> CommandToggleShuffle { get; }
    }
}
