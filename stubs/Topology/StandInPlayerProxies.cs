// Stand-in for a player's services as the control point sees them: each proxy shows the player's
// state and turns its actions into changes of that state (see StandInPlayer.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyreTro.Net.ControlPoint;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    public partial class StandInPlayer
    {
        private abstract class Proxy : IDisposable
        {
            protected readonly StandInPlayer iPlayer;

            protected Proxy(StandInPlayer aPlayer)
            {
                iPlayer = aPlayer;
            }

            public IDevice Device { get { return iPlayer; } }

            public void Dispose()
            {
            }
        }

        private class ProductProxy : Proxy, IProxyProduct
        {
            public ProductProxy(StandInPlayer aPlayer) : base(aPlayer)
            {
                Attributes = aPlayer.Attributes.ToList();
            }

            public IWatchable<string> Room { get { return iPlayer.Room; } }
            public IWatchable<string> Name { get { return iPlayer.Name; } }
            public IWatchable<string> SourceXml { get { return iPlayer.SourceXml; } }
            public IWatchable<uint> SourceIndex { get { return iPlayer.SourceIndex; } }
            public IWatchable<bool> Standby { get { return iPlayer.Standby; } }
            public IEnumerable<string> Attributes { get; }
            public string ModelName { get { return "Stand-in Player"; } }
            public string ManufacturerName { get { return "Stand-in"; } }
            public string ProductId { get { return iPlayer.Udn; } }
            public string ProductImageUri { get { return string.Empty; } }

            public Task SetSourceIndex(uint aValue)
            {
                return iPlayer.Invoke(() =>
                {
                    if (aValue >= iPlayer.iSources.Count)
                    {
                        throw new ProxyError(StandInPlayer.kErrorIdNotFound, "No source " + aValue);
                    }
                    iPlayer.SourceIndex.Update(aValue);
                });
            }

            public Task SetStandby(bool aValue)
            {
                return iPlayer.Invoke(() => iPlayer.Standby.Update(aValue));
            }
        }

        private class VolumeProxy : Proxy, IProxyVolume
        {
            public VolumeProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IWatchable<uint> Volume { get { return iPlayer.Volume; } }
            public IWatchable<uint> VolumeLimit { get { return iPlayer.VolumeLimit; } }
            public IWatchable<bool> Mute { get { return iPlayer.Mute; } }
            public Task SetVolume(uint aValue) { return iPlayer.Invoke(() => iPlayer.SetVolume(aValue)); }
            public Task VolumeInc() { return iPlayer.Invoke(() => iPlayer.SetVolume(iPlayer.Volume.Value + 1L)); }
            public Task VolumeDec() { return iPlayer.Invoke(() => iPlayer.SetVolume(iPlayer.Volume.Value - 1L)); }
            public Task SetMute(bool aValue) { return iPlayer.Invoke(() => iPlayer.Mute.Update(aValue)); }
        }

        private class InfoProxy : Proxy, IProxyInfo
        {
            public InfoProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IWatchable<IInfoDetails> Details { get { return iPlayer.InfoDetails; } }
            public IWatchable<IInfoMetadata> Metadata { get { return iPlayer.InfoMetadata; } }
            public IWatchable<IInfoMetatext> Metatext { get { return iPlayer.InfoMetatext; } }
        }

        private class TimeProxy : Proxy, IProxyTime
        {
            public TimeProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IWatchable<uint> Seconds { get { return iPlayer.Seconds; } }
            public IWatchable<uint> Duration { get { return iPlayer.Duration; } }
        }

        private abstract class SourceProxy : Proxy
        {
            private readonly string iType;

            protected SourceProxy(StandInPlayer aPlayer, string aType) : base(aPlayer)
            {
                iType = aType;
            }

            public IWatchable<string> TransportState { get { return iPlayer.TransportStates[iType]; } }

            public virtual Task Play()
            {
                return iPlayer.Invoke(() => iPlayer.SetTransport(iType, "Playing"));
            }

            public Task Pause()
            {
                return iPlayer.Invoke(() =>
                {
                    if (TransportState.Value == "Playing")
                    {
                        iPlayer.SetTransport(iType, "Paused");
                    }
                });
            }

            public Task Stop()
            {
                return iPlayer.Invoke(() => iPlayer.SetTransport(iType, "Stopped"));
            }

            public Task SeekSecondAbsolute(uint aValue)
            {
                return iPlayer.Invoke(() => iPlayer.Seek(aValue));
            }

            public Task SeekSecondRelative(int aValue)
            {
                return iPlayer.Invoke(() => iPlayer.Seek(iPlayer.Seconds.Value + (long)aValue));
            }
        }

        private class PlaylistProxy : SourceProxy, IProxyPlaylist
        {
            public PlaylistProxy(StandInPlayer aPlayer) : base(aPlayer, "Playlist") { }

            public IWatchable<bool> Shuffle { get { return iPlayer.Shuffle; } }
            public IWatchable<bool> Repeat { get { return iPlayer.Repeat; } }
            public IWatchable<uint> Id { get { return iPlayer.PlaylistId; } }
            public IWatchable<IEnumerable<uint>> IdArray { get { return iPlayer.PlaylistIds; } }
            public uint TracksMax { get { return iPlayer.TracksMax; } }

            public override Task Play() { return iPlayer.Invoke(iPlayer.PlaylistPlay); }
            public Task Previous() { return iPlayer.Invoke(() => iPlayer.PlaylistSkip(-1)); }
            public Task Next() { return iPlayer.Invoke(() => iPlayer.PlaylistSkip(1)); }
            public Task SetRepeat(bool aValue) { return iPlayer.Invoke(() => iPlayer.Repeat.Update(aValue)); }
            public Task SetShuffle(bool aValue) { return iPlayer.Invoke(() => iPlayer.Shuffle.Update(aValue)); }

            public Task<IEnumerable<IMediaMetadata>> ReadList(IEnumerable<uint> aIds)
            {
                return iPlayer.Invoke(() => aIds.Select(id => iPlayer.Tracks.FirstOrDefault(t => t.Id == id)?.Metadata).ToList().AsEnumerable());
            }

            public Task SeekId(uint aId)
            {
                return iPlayer.Invoke(() =>
                {
                    Find(aId);
                    iPlayer.PlaylistId.Update(aId);
                    iPlayer.PlaylistPlay();
                });
            }

            public Task<uint> Insert(uint aAfterId, string aUri, IMediaMetadata aMetadata)
            {
                return iPlayer.Invoke(() =>
                {
                    if (iPlayer.Tracks.Count >= iPlayer.TracksMax)
                    {
                        throw new ProxyError(StandInPlayer.kErrorPlaylistFull, "Playlist full");
                    }
                    var index = aAfterId == 0 ? 0 : Find(aAfterId) + 1;
                    var track = new Entry(iPlayer.NewId(), aUri, aMetadata);
                    iPlayer.Tracks.Insert(index, track);
                    iPlayer.PublishTracks();
                    return track.Id;
                });
            }

            /// <summary>
            /// Deleting the track playing makes the one after it current (none at the end).
            /// </summary>
            public Task DeleteId(uint aId)
            {
                return iPlayer.Invoke(() =>
                {
                    var index = Find(aId);
                    iPlayer.Tracks.RemoveAt(index);
                    if (iPlayer.PlaylistId.Value == aId)
                    {
                        iPlayer.PlaylistId.Update(index < iPlayer.Tracks.Count ? iPlayer.Tracks[index].Id : 0);
                        if (iPlayer.PlaylistId.Value == 0)
                        {
                            iPlayer.SetTransport("Playlist", "Stopped");
                        }
                    }
                    iPlayer.PublishTracks();
                });
            }

            public Task DeleteAll()
            {
                return iPlayer.Invoke(() =>
                {
                    iPlayer.PlaylistClear();
                    iPlayer.PublishTracks();
                });
            }

            private int Find(uint aId)
            {
                var index = iPlayer.Tracks.FindIndex(t => t.Id == aId);
                if (index < 0)
                {
                    throw new ProxyError(StandInPlayer.kErrorIdNotFound, "Id not found");
                }
                return index;
            }
        }

        private class DiscProxy : SourceProxy, IProxySdp
        {
            public DiscProxy(StandInPlayer aPlayer) : base(aPlayer, "Disc") { }

            public IWatchable<bool> Shuffle { get { return iPlayer.DiscShuffle; } }
            public IWatchable<bool> Repeat { get { return iPlayer.DiscRepeat; } }
            public Task Previous() { return iPlayer.Invoke(() => iPlayer.Seek(0)); }
            public Task Next() { return iPlayer.Invoke(() => iPlayer.Seek(0)); }
            public Task SetRepeat(bool aValue) { return iPlayer.Invoke(() => iPlayer.DiscRepeat.Update(aValue)); }
            public Task SetShuffle(bool aValue) { return iPlayer.Invoke(() => iPlayer.DiscShuffle.Update(aValue)); }
        }

        private class RadioProxy : SourceProxy, IProxyRadio
        {
            public RadioProxy(StandInPlayer aPlayer) : base(aPlayer, "Radio") { }

            public IWatchable<uint> Id { get { return iPlayer.RadioId; } }
            public IWatchable<IEnumerable<uint>> IdArray { get { return iPlayer.RadioIds; } }
            public IWatchable<string> ProviderName { get { return iPlayer.ProviderName; } }
            public uint ChannelsMax { get { return StandInPlayer.kChannelsMax; } }

            public override Task Play()
            {
                return iPlayer.Invoke(() => iPlayer.SetTransport("Radio", iPlayer.Channel == null ? "Stopped" : "Playing"));
            }

            public Task<IEnumerable<IMediaMetadata>> ReadList(IEnumerable<uint> aIds)
            {
                return iPlayer.Invoke(() => aIds.Select(id => iPlayer.PresetWithId(id)?.Metadata).ToList().AsEnumerable());
            }

            public Task SetId(uint aId, string aUri)
            {
                return iPlayer.Invoke(() =>
                {
                    var preset = iPlayer.PresetWithId(aId);
                    if (preset == null)
                    {
                        throw new ProxyError(StandInPlayer.kErrorIdNotFound, "Id not found");
                    }
                    iPlayer.Channel = preset;
                    iPlayer.RadioId.Update(aId);
                });
            }

            public Task SetChannel(string aUri, IMediaMetadata aMetadata)
            {
                return iPlayer.Invoke(() =>
                {
                    iPlayer.Channel = new Entry(iPlayer.NewId(), aUri, aMetadata);
                    iPlayer.RadioId.Update(0);
                });
            }
        }

        private class ReceiverProxy : SourceProxy, IProxyReceiver
        {
            public ReceiverProxy(StandInPlayer aPlayer) : base(aPlayer, "Receiver") { }

            public IWatchable<ISenderMetadata> Metadata { get { return iPlayer.ReceiverMetadata; } }

            public override Task Play()
            {
                return iPlayer.Invoke(() => iPlayer.SetTransport("Receiver", iPlayer.ReceiverMetadata.Value == null ? "Stopped" : "Playing"));
            }

            public Task SetSender(ISenderMetadata aMetadata)
            {
                return iPlayer.Invoke(() => iPlayer.ReceiverMetadata.Update(aMetadata));
            }
        }

        private class SenderProxy : Proxy, IProxySender
        {
            public SenderProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IWatchable<ISenderMetadata> Metadata { get { return iPlayer.SenderMetadata; } }
        }

        private class TransportProxy : Proxy, IProxyTransport
        {
            public TransportProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public IWatchable<string> TransportState { get { return iPlayer.TransportState; } }
            public IWatchable<bool> CanPause { get { return iPlayer.CanPause; } }
            public IWatchable<bool> CanSeek { get { return iPlayer.CanSeek; } }
            public IWatchable<bool> CanSkipNext { get { return iPlayer.CanSkip; } }
            public IWatchable<bool> CanSkipPrevious { get { return iPlayer.CanSkip; } }
            public IWatchable<bool> Shuffle { get { return iPlayer.PlayShuffle; } }
            public IWatchable<bool> Repeat { get { return iPlayer.PlayRepeat; } }

            private SourceProxy Current
            {
                get { return iPlayer.NewSourceProxy(iPlayer.CurrentType) ?? throw new ProxyError(StandInPlayer.kErrorIdNotFound, "No transport for this source"); }
            }

            public Task Play() { return Current.Play(); }
            public Task Pause() { return Current.Pause(); }
            public Task Stop() { return Current.Stop(); }
            public Task SkipNext() { return ((IProxySdp)Current).Next(); }
            public Task SkipPrevious() { return ((IProxySdp)Current).Previous(); }
            public Task SeekSecondAbsolute(uint aValue) { return Current.SeekSecondAbsolute(aValue); }
            public Task SeekSecondRelative(int aValue) { return Current.SeekSecondRelative(aValue); }
            public Task SetRepeat(bool aValue) { return ((IProxySdp)Current).SetRepeat(aValue); }
            public Task SetShuffle(bool aValue) { return ((IProxySdp)Current).SetShuffle(aValue); }
        }

        internal class Pin : IPin
        {
            public uint Id { get; set; }
            public string Mode { get; set; }
            public string Type { get; set; }
            public string Uri { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string ArtworkUri { get; set; }
            public bool Shuffle { get; set; }
        }

        private class PinsProxy : Proxy, IProxyPins
        {
            public PinsProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public uint DeviceMax { get { return StandInPlayer.kPinsMax; } }
            public IEnumerable<string> Modes { get { return new[] { "source", iPlayer.ProviderName.Value.ToLowerInvariant() }; } }
            public IWatchable<IEnumerable<uint>> IdArray { get { return iPlayer.PinIds; } }
            public IWatchable<bool> CloudConnected { get { return iPlayer.CloudConnected; } }

            public Task<IEnumerable<IPin>> ReadList(IEnumerable<uint> aIds)
            {
                return iPlayer.Invoke(() => aIds.Select(id => iPlayer.Pins.ContainsKey(id) ? iPlayer.Pins[id] : null).ToList().AsEnumerable());
            }

            public Task InvokeId(uint aId)
            {
                return iPlayer.Invoke(() => iPlayer.InvokePin(aId));
            }

            public Task SetDevice(uint aIndex, string aMode, string aType, string aUri, string aTitle, string aDescription, string aArtworkUri, bool aShuffle)
            {
                return iPlayer.Invoke(() => iPlayer.SetPin(aIndex, new Pin { Mode = aMode, Type = aType, Uri = aUri, Title = aTitle, Description = aDescription, ArtworkUri = aArtworkUri, Shuffle = aShuffle }));
            }

            public Task Clear(uint aId)
            {
                return iPlayer.Invoke(() =>
                {
                    var slots = iPlayer.PinIds.Value.ToList();
                    var index = slots.IndexOf(aId);
                    if (aId == 0 || index < 0)
                    {
                        throw new ProxyError(StandInPlayer.kErrorIdNotFound, "Pin not found");
                    }
                    iPlayer.Pins.Remove(aId);
                    slots[index] = 0;
                    iPlayer.PublishPins(slots);
                });
            }

            public Task Swap(uint aIndex1, uint aIndex2)
            {
                return iPlayer.Invoke(() =>
                {
                    var slots = iPlayer.PinIds.Value.ToList();
                    if (aIndex1 >= slots.Count || aIndex2 >= slots.Count)
                    {
                        throw new ProxyError(StandInPlayer.kErrorIdNotFound, "No such pin slot");
                    }
                    var id = slots[(int)aIndex1];
                    slots[(int)aIndex1] = slots[(int)aIndex2];
                    slots[(int)aIndex2] = id;
                    iPlayer.PublishPins(slots);
                });
            }
        }

        private class DebugProxy : Proxy, IProxyDebug
        {
            public DebugProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public Task SendLog(string aData)
            {
                return iPlayer.SendLog(aData);
            }
        }

        internal void SetPin(uint aIndex, Pin aPin)
        {
            var slots = PinIds.Value.ToList();
            if (aIndex >= slots.Count)
            {
                throw new ProxyError(kErrorIdNotFound, "No such pin slot");
            }
            Pins.Remove(slots[(int)aIndex]);
            aPin.Id = NewId();
            Pins.Add(aPin.Id, aPin);
            slots[(int)aIndex] = aPin.Id;
            PublishPins(slots);
        }
    }
}
