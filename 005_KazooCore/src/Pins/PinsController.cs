/*
 * Decides whether media metadata may be pinned to device or account slots, and passes pin, swap
 * and delete requests on to the injected pins manager. A watcher set up in the constructor copies
 * availability, slot limits, supported modes and the subscribed UDN from the manager's state into
 * fields. Every check reads these cached values, so its result follows the latest state update.
 * Swap and delete get pin ids by parsing each preset's identifier as an unsigned integer.
 * Disposing the controller releases the watcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kazoo.Core.ValueConverters;
using MvvmCross.Platform;
using CyreTro.Os.App;
using CyreTro.Os.App.Pins;

namespace Kazoo.Core.Pins
{
    class PinsController : IPinsController, IDisposable
    {
        private readonly IPinsManager manager;

        private readonly ITagManager tagManager;
        private readonly PinTitleValueConverter titleConverter;
        private readonly MediaMetadataArtworkValueConverter artworkConverter;

        private bool pinsAvailable;
        private bool skipModesCheck;
        private string subscribedUdn;
        /// <summary>
        /// Slot indices below this value count as device slots and the rest as account slots. Until
        /// the first state update it stays 0, so every index counts as an account slot.
        /// </summary>
        private uint devicePinMaxCount;
        private uint accountPinMaxCount;
        private bool accountPinsAvailable;

        IDisposable storeSubscription;

        private IEnumerable<string> supportedModes;

        public PinsController(IPinsManager manager)
        {
            this.manager = manager;

            tagManager = new TagManager();

            titleConverter = new PinTitleValueConverter(tagManager);
            artworkConverter = new MediaMetadataArtworkValueConverter();

            // When this toggle is set, CheckCanPin accepts any mode without consulting
            // supportedModes.
            skipModesCheck = Mvx.Resolve<FeatureToggles>().AllowAnyPinModes;

            pinsAvailable = false;
            devicePinMaxCount = 0;
            accountPinMaxCount = 0;
            accountPinsAvailable = false;
            supportedModes = new HashSet<string>();

            // The callback overwrites all cached fields on each state change. The subscription is
            // kept so Dispose can stop later updates.
            storeSubscription = this.manager.State.CreateWatcher(state =>
            {
                pinsAvailable = state.Available;
                accountPinsAvailable = state.AccountPinsAvailable;
                devicePinMaxCount = state.CountState.DeviceMax;
                accountPinMaxCount = state.CountState.AccountMax;
                supportedModes = state.SupportedModes;
                subscribedUdn = state.SubscribedUdn;
            });
        }

        public bool CanPin(IMediaMetadata metadata)
        {
            return CanPinToDevice(metadata) || CanPinToAccount(metadata);
        }

        public bool CanPinToDevice(IMediaMetadata metadata)
        {
            return CheckCanPin(metadata);
        }

        public bool CanPinToAccount(IMediaMetadata metadata)
        {
            // Account pins also need account pins to be available, and source pins are never
            // allowed in account slots.
            return CheckCanPin(metadata) && accountPinsAvailable && !IsSourcePin(metadata);
        }

        public bool CanShuffle(IMediaMetadata metadataToPin)
        {
            var pintype = metadataToPin?[tagManager.Pins.Type]?.Value;

            if (pintype == null)
                return false;

            // The parse ignores case, and a type string that matches no enum member gives false.
            if (Enum.TryParse(pintype, true, out EPinType type))
            {
                if (type == EPinType.Track || type == EPinType.Album || type == EPinType.Playlist || type == EPinType.Radio || type == EPinType.Tidal)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        public void SetPin(uint index, IMediaMetadata metadataToPin, bool shuffle)
        {
            var mode = metadataToPin[tagManager.Pins.Mode]?.Value;
            var type = metadataToPin[tagManager.Pins.Type]?.Value;
            var name = (string)titleConverter.Convert(metadataToPin, metadataToPin.GetType(), null, CultureInfo.CurrentCulture);
            // The description sent to the manager is always empty.
            var description = string.Empty;
            var uri = metadataToPin[tagManager.Pins.Uri].Value;
            var artworkUri = (string)artworkConverter.Convert(metadataToPin, metadataToPin.GetType(), null, CultureInfo.CurrentCulture);
            manager.SetPin(index, mode, type, uri, name, description, shuffle, artworkUri);
        }

        public bool CanSwap(PinSwapPayload payload)
        {
            // For example, with devicePinMaxCount 6, index 2 is a device slot and index 8 an
            // account slot. Swapping them means the pin at 2 must pass CanPinToAccount and the pin
            // at 8 must pass CanPinToDevice.
            var isDevicePin1 = payload.Item1.Index < devicePinMaxCount;
            var isDevicePin2 = payload.Item2.Index < devicePinMaxCount;
            var hasPin1 = payload.Item1.Pin != null;
            var hasPin2 = payload.Item2.Pin != null;

            // Two empty slots leave nothing to swap.
            if (!hasPin1 && !hasPin2)
            {
                return false;
            }

            if (isDevicePin1 && !isDevicePin2)
            {
                if (hasPin1)
                {
                    if (!CanPinToAccount(payload.Item1.Pin))
                    {
                        return false;
                    }
                }

                if (hasPin2)
                {
                    if (!CanPinToDevice(payload.Item2.Pin))
                    {
                        return false;
                    }
                }
            }
            else if (!isDevicePin1 && isDevicePin2)
            {
                if (hasPin1)
                {
                    if (!CanPinToDevice(payload.Item1.Pin))
                    {
                        return false;
                    }
                }

                if (hasPin2)
                {
                    if (!CanPinToAccount(payload.Item2.Pin))
                    {
                        return false;
                    }
                }
            }

            // When both slots are of the same kind, or the checks above passed, no further check
            // is made.
            return true;
        }

        public void Swap(PinSwapPayload payload)
        {
            // An empty slot keeps id 0 when sent to the manager.
            uint id1 = 0;
            uint id2 = 0;

            uint index1 = (uint)payload.Item1.Index;
            uint index2 = (uint)payload.Item2.Index;
            if (payload.Item1.Pin != null)
            {
                // uint.Parse throws if the identifier is not a non-negative integer that fits in a
                // uint.
                id1 = uint.Parse(payload.Item1.Pin.CreateIdentifier().Id);
            }

            if (payload.Item2.Pin != null)
            {
                id2 = uint.Parse(payload.Item2.Pin.CreateIdentifier().Id);
            }

            manager.SwapPins(index1, id1, index2, id2);
        }

        public void DeletePins(IEnumerable<IMediaPreset> pinsToDelete)
        {
            // Null entries are skipped, and each remaining pin is deleted with its own manager
            // call.
            foreach (var pin in pinsToDelete.Where(x => x != null))
            {
                var id = uint.Parse(pin.CreateIdentifier().Id);
                manager.DeletePin(id);
            }
        }

        private bool CheckCanPin(IMediaMetadata metadata)
        {
            // A pin needs pins to be available, a non-empty URI tag and a mode tag. The mode must
            // also be supported unless the toggle skips that check.
            var canPin = pinsAvailable
                && metadata[tagManager.Pins.Uri] != null
                && !string.IsNullOrEmpty(metadata[tagManager.Pins.Uri].Value)
                && metadata[tagManager.Pins.Mode] != null
                && (skipModesCheck || supportedModes.Contains(metadata[tagManager.Pins.Mode].Value));

            if (canPin && IsSourcePin(metadata)) // Special requirements for source pins.
            {
                // The query part of a source pin's URI is trimmed of spaces and '?' and then
                // parsed. The pin is allowed only when its udn value equals the UDN from the
                // latest state, so for example "?udn=abc" passes only while subscribedUdn is
                // "abc".
                var query = new Uri(metadata[tagManager.Pins.Uri].Value).Query.Trim(new char[] { ' ', '?' });
                var queryMap = Lri.ParseQuery(query);
                return queryMap.ContainsKey("udn") && queryMap["udn"] == subscribedUdn;
            }

            return canPin;
        }

        private bool IsSourcePin(IMediaMetadata metadata)
        {
            // A missing URI tag is treated as an empty string, so the method does not throw.
            var uri = metadata[tagManager.Pins.Uri]?.Value ?? string.Empty;
            // Source pins are recognised by a URI that starts with the source mode string,
            // compared ordinally.
            return uri.StartsWith(EPinMode.Source.ToModeString(), StringComparison.Ordinal);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released. Clearing the field means a second Dispose call
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                storeSubscription?.Dispose();
                storeSubscription = null;
            }
        }
    }
}
