/*
 * Maps a topology source or group to a controller that forwards transport commands to a device
 * service proxy and mirrors that proxy's state into a shared IWatchableTransportState.
 * TransportControllerFactory picks the subclass from the source's Type string, falling back to one
 * whose commands all throw. Source-based controllers call Subscribe from the constructor: it
 * creates a cancellation token source, then asks the device for the info proxy and a type-specific
 * proxy. Each proxy callback stores the proxy, attaches watchers that copy values into the state,
 * and sets capability flags. Dispose runs Unsubscribe, which cancels the token, resets every flag
 * to off and the state to "Stopped", then releases watchers and proxies.
 */
using System;
using System.Threading;

using CyreTro.Net.ControlPoint.Proxies;
using CyreTro.Net.Core;
using ohLog;

namespace CyreTro.Os.App
{
    /// <summary>
    /// Holds the shared transport state and the cancellation token source whose lifetime brackets
    /// one Subscribe/Unsubscribe pair; subclasses supply the commands and the proxy wiring.
    /// </summary>
    internal abstract class TransportController : ITransportController
    {
        /// <summary>
        /// Set only by Dispose; each Create callback asserts it is still false before storing its
        /// proxy.
        /// </summary>
        protected bool iDisposed;
        protected readonly IWatchableTransportState iState;
        protected readonly ohLog.ILog iLog;

        /// <summary>
        /// Null until Subscribe and again after Unsubscribe; its token is passed to every
        /// Device.Create call in the subclasses, so Unsubscribe cancels it to withdraw pending
        /// proxy requests.
        /// </summary>
        protected CancellationTokenSource cancellationTokenSource;

        public TransportController(IWatchableTransportState aState, ohLog.ILog aLog)
        {
            this.iState = aState;
            this.iLog = aLog;
        }

        public abstract void Play();
        public abstract void Pause();
        public abstract void Stop();
        public abstract void Previous();
        public abstract void Next();
        public abstract void Seek(uint aSeconds);
        public abstract void SeekRelative(int aSeconds);
        public abstract void SetRepeat(bool aValue);
        public abstract void SetShuffle(bool aValue);

        public virtual void Dispose()
        {
            // Dispose must run once; a second call trips this assertion before Unsubscribe would
            // run again.
            Do.Assert(!iDisposed);
            Unsubscribe();
            iDisposed = true;
        }

        protected virtual void Subscribe()
        {
            // Subscribe must not run twice without an Unsubscribe in between, otherwise the
            // earlier source would be replaced without ever being cancelled.
            Do.Assert(cancellationTokenSource == null);
            cancellationTokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// Turns off every capability flag, including repeat and shuffle, and sets the transport
        /// state to "Stopped", so consumers of iState see no controls once this controller is
        /// detached.
        /// </summary>
        private void CloseState()
        {
            iState.Repeat.Update(false);
            iState.Shuffle.Update(false);
            iState.CanPause.Update(false);
            iState.CanSeek.Update(false);
            iState.CanNext.Update(false);
            iState.CanPrev.Update(false);
            iState.HasPlayMode.Update(false);
            iState.HasTransportControl.Update(false);
            iState.TransportState.Update("Stopped");
        }

        protected virtual void Unsubscribe()
        {
            // The null-conditional calls let Unsubscribe run even when Subscribe never did, as in
            // TransportControllerEmpty, where only CloseState has any effect.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
            // reset state before unregistering events since there will be no further state updates fired.
            CloseState();
        }
    }

    /// <summary>
    /// Adds the info proxy shared by all device-backed sources; its Details watcher drives CanPause
    /// and CanSeek from the current duration.
    /// </summary>
    internal abstract class TransportControllerSource : TransportController
    {
        private IProxyInfo iProxyInfo;
        protected readonly ITopologySource iSource;
        private IDisposable iInfoDetailsWatcher;

        internal TransportControllerSource(ITopologySource aSource, IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aState, aLog)
        {
            iSource = aSource;
            // Subscribe is virtual, so this call runs the most derived override before the derived
            // constructor body; every override calls base.Subscribe first, so the token source
            // exists before any Create call reads it.
            Subscribe();
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            iSource.Device.Create<IProxyInfo>(info =>
            {
                // The callback arrives later and asynchronously; these assertions catch it landing
                // after Dispose or being delivered twice for one subscription.
                Do.Assert(!iDisposed, "disposed in callback");
                Do.Assert(iProxyInfo == null, "iProxyInfo != null in callback");
                iProxyInfo = info;
                iInfoDetailsWatcher = iProxyInfo.Details.CreateWatcher(state =>
                {
                    // Pause and seek are offered only for a non-zero duration on a non-receiver
                    // controller: Duration 0 gives false for both, Duration 240 on a playlist
                    // controller gives true, and any duration on a receiver gives false.
                    iState.CanPause.Update(state.Duration != 0 && !(this is TransportControllerReceiver));
                    iState.CanSeek.Update(state.Duration != 0 && !(this is TransportControllerReceiver));
                });
            }, cancellationTokenSource.Token);
        }
        protected override void Unsubscribe()
        {
            // The base runs first, so the token is cancelled and the state closed before the proxy
            // and its watcher are released.
            base.Unsubscribe();
            // The proxy and its watcher are assigned together in the Create callback, so a
            // non-null proxy implies a watcher to dispose; if the callback never ran there is
            // nothing to release.
            if (iProxyInfo != null)
            {
                iInfoDetailsWatcher.Dispose();
                iProxyInfo.Dispose();
                iProxyInfo = null;
            }
        }
    }

    /// <summary>
    /// Used for source types the factory does not recognise; it never subscribes or sets any
    /// capability flag, and every command throws NotSupportedException.
    /// </summary>
    internal class TransportControllerEmpty : TransportController
    {
        internal TransportControllerEmpty(IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aState, aLog)
        {
        }

        public override void Play()
        {
            throw new NotSupportedException();
        }
        public override void Pause()
        {
            throw new NotSupportedException();
        }
        public override void Stop()
        {
            throw new NotSupportedException();
        }
        public override void Previous()
        {
            throw new NotSupportedException();
        }
        public override void Next()
        {
           throw new NotSupportedException();
        }
        public override void Seek(uint aSeconds)
        {
            throw new NotSupportedException();
        }
        public override void SeekRelative(int aSeconds)
        {
            throw new NotSupportedException();
        }
        public override void SetRepeat(bool aValue)
        {
            throw new NotSupportedException();
        }
        public override void SetShuffle(bool aValue)
        {
            throw new NotSupportedException();
        }
    }
    internal static class TransportControllerFactory
    {
        internal static ITransportController Create(ITopologySource aSource, IWatchableTransportState aTransportState, ohLog.ILog aLog)
        {
            // Matching uses exact, case-sensitive strings; any other Type value, including null,
            // falls through to TransportControllerEmpty.
            if (aSource.Type == "Playlist")
            {
                return new TransportControllerPlaylist(aSource, aTransportState, aLog);
            }
            if (aSource.Type == "Radio")
            {
                return new TransportControllerRadio(aSource, aTransportState, aLog);
            }
            if (aSource.Type == "Receiver")
            {
                return new TransportControllerReceiver(aSource, aTransportState, aLog);
            }
            if (aSource.Type == "Disc")
            {
                return new TransportControllerDisc(aSource, aTransportState, aLog);
            }
            return new TransportControllerEmpty(aTransportState, aLog);
        }

        internal static ITransportController Create(ITopologyGroup aGroup, IWatchableTransportState aState, ohLog.ILog aLog)
        {
            // Callers are expected to check CanCreateGroup first; a group without HasTransport
            // fails this assertion.
            Do.Assert(CanCreateGroup(aGroup));
            return new TransportControllerTransportService(aGroup, aState, aLog);
        }

        internal static bool CanCreateGroup(ITopologyGroup aGroup)
        {
            return aGroup.HasTransport;
        }
    }

    /// <summary>
    /// Disc source: commands go to the Sdp proxy, whose shuffle, repeat and transport state are
    /// watched; next, previous, play mode and transport control are enabled once the proxy arrives.
    /// </summary>
    internal class TransportControllerDisc : TransportControllerSource
    {
        private IProxySdp iProxySdp;
        private IDisposable iWatcherShuffle;
        private IDisposable iWatcherRepeat;
        private IDisposable iWatcherTransportState;

        public TransportControllerDisc(ITopologySource aSource, IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aSource, aState, aLog)
        {
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            iSource.Device.Create<IProxySdp>(sdp =>
            {
                Do.Assert(!iDisposed, "disposed in callback");
                Do.Assert(iProxySdp == null, "iProxySdp != null in callback");
                // Watchers are attached only once the proxy exists; each copies the proxy's value
                // into the matching iState field whenever it changes.
                iProxySdp = sdp;
                iWatcherShuffle = iProxySdp.Shuffle.CreateWatcher((state) =>
                {
                    iState.Shuffle.Update(state);
                });
                iWatcherRepeat = iProxySdp.Repeat.CreateWatcher((state) =>
                {
                    iState.Repeat.Update(state);
                });
                iWatcherTransportState = iProxySdp.TransportState.CreateWatcher((state) =>
                {
                    iState.TransportState.Update(state);
                });
                // Capability flags are set on proxy arrival, after the watchers; CloseState puts
                // them back to false on Unsubscribe.
                iState.CanNext.Update(true);
                iState.CanPrev.Update(true);
                iState.HasPlayMode.Update(true);
                iState.HasTransportControl.Update(true);


            }, cancellationTokenSource.Token);
        }
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // The proxy and its three watchers are set together in the callback, so this single
            // null check covers all four.
            if (iProxySdp != null)
            {
                iWatcherShuffle.Dispose();
                iWatcherRepeat.Dispose();
                iWatcherTransportState.Dispose();
                iProxySdp.Dispose();
                iProxySdp = null;
            }
        }

        /// <summary>
        /// Commands dereference iProxySdp directly, so they depend on the Create callback having
        /// delivered the proxy and on Unsubscribe not having cleared it.
        /// </summary>
        public override void Play()
        {
            iProxySdp.Play();
        }
        public override void Pause()
        {
            iProxySdp.Pause();
        }
        public override void Stop()
        {
            iProxySdp.Stop();
        }
        public override void Previous()
        {
            iProxySdp.Previous();
        }
        public override void Next()
        {
            iProxySdp.Next();
        }
        public override void Seek(uint aSeconds)
        {
            iProxySdp.SeekSecondAbsolute(aSeconds);
        }
        /// <summary>
        /// Takes a signed offset in seconds, unlike Seek, which takes an unsigned position.
        /// </summary>
        public override void SeekRelative(int aSeconds)
        {
            iProxySdp.SeekSecondRelative(aSeconds);
        }
        public override void SetRepeat(bool aValue)
        {
            iProxySdp.SetRepeat(aValue);
        }
        public override void SetShuffle(bool aValue)
        {
            iProxySdp.SetShuffle(aValue);
        }
    }

    /// <summary>
    /// Playlist source: same shape as the disc controller over the playlist proxy, watching
    /// transport state, shuffle and repeat and enabling next, previous, play mode and transport
    /// control.
    /// </summary>
    internal class TransportControllerPlaylist : TransportControllerSource
    {
        private IProxyPlaylist iProxyPlaylist;
        private IDisposable iWatcherTransportState;
        private IDisposable iWatcherShuffle;
        private IDisposable iWatcherRepeat;

        public TransportControllerPlaylist(ITopologySource aSource, IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aSource, aState, aLog)
        {
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            iSource.Device.Create<IProxyPlaylist>(playlist =>
            {
                Do.Assert(!iDisposed, "disposed in callback");
                Do.Assert(iProxyPlaylist == null, "iProxyPlaylist != null in callback");
                iProxyPlaylist = playlist;
                iWatcherTransportState = iProxyPlaylist.TransportState.CreateWatcher((state) =>
                {
                    iState.TransportState.Update(state);
                });
                iWatcherShuffle = iProxyPlaylist.Shuffle.CreateWatcher((state) =>
                {
                    iState.Shuffle.Update(state);
                });
                iWatcherRepeat = iProxyPlaylist.Repeat.CreateWatcher((state) =>
                {
                    iState.Repeat.Update(state);
                });
                iState.CanNext.Update(true);
                iState.CanPrev.Update(true);
                iState.HasPlayMode.Update(true);
                iState.HasTransportControl.Update(true);
            }, cancellationTokenSource.Token);
        }
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // One null check covers the proxy and its three watchers, which the Create callback
            // assigns together.
            if (iProxyPlaylist != null)
            {
                iWatcherTransportState.Dispose();
                iWatcherShuffle.Dispose();
                iWatcherRepeat.Dispose();
                iProxyPlaylist.Dispose();
                iProxyPlaylist = null;
            }
        }

        /// <summary>
        /// Each command forwards unchanged to the playlist proxy without a null check, so it needs
        /// the proxy to have arrived.
        /// </summary>
        public override void Play()
        {
            iProxyPlaylist.Play();
        }
        public override void Pause()
        {
            iProxyPlaylist.Pause();
        }
        public override void Stop()
        {
            iProxyPlaylist.Stop();
        }
        public override void Previous()
        {
            iProxyPlaylist.Previous();
        }
        public override void Next()
        {
            iProxyPlaylist.Next();
        }
        public override void Seek(uint aSeconds)
        {
            iProxyPlaylist.SeekSecondAbsolute(aSeconds);
        }
        public override void SeekRelative(int aSeconds)
        {
            iProxyPlaylist.SeekSecondRelative(aSeconds);
        }
        public override void SetRepeat(bool aValue)
        {
            iProxyPlaylist.SetRepeat(aValue);
        }
        public override void SetShuffle(bool aValue)
        {
            iProxyPlaylist.SetShuffle(aValue);
        }
    }

    /// <summary>
    /// Radio source: only transport state is watched, and next, previous and play mode are reported
    /// off; pause and seek availability still follows the info watcher's duration.
    /// </summary>
    internal class TransportControllerRadio : TransportControllerSource
    {
        private IProxyRadio iProxyRadio;
        private IDisposable iWatcherTransportState;

        public TransportControllerRadio(ITopologySource aSource, IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aSource, aState, aLog)
        {
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            iSource.Device.Create<IProxyRadio>(radio =>
            {
                Do.Assert(!iDisposed, "disposed in callback");
                Do.Assert(iProxyRadio == null, "iProxyRadio != null in callback");
                iProxyRadio = radio;
                iWatcherTransportState = iProxyRadio.TransportState.CreateWatcher((state) =>
                {
                    iState.TransportState.Update(state);
                });
                // These false values mirror Previous, Next, SetRepeat and SetShuffle below, which
                // throw NotSupportedException for this source.
                iState.CanNext.Update(false);
                iState.CanPrev.Update(false);
                iState.HasPlayMode.Update(false);
                iState.HasTransportControl.Update(true);
            }, cancellationTokenSource.Token);
        }
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // Guards the release when the radio proxy never arrived; the watcher is set only
            // alongside it.
            if (iProxyRadio != null)
            {
                iWatcherTransportState.Dispose();
                iProxyRadio.Dispose();
                iProxyRadio = null;
            }
        }

        public override void Play()
        {
            iProxyRadio.Play();
        }
        public override void Pause()
        {
            iProxyRadio.Pause();
        }
        public override void Stop()
        {
            iProxyRadio.Stop();
        }
        /// <summary>
        /// Callers must check CanPrev and CanNext first, because these commands throw for radio.
        /// </summary>
        public override void Previous()
        {
            throw new NotSupportedException();
        }
        public override void Next()
        {
            throw new NotSupportedException();
        }
        public override void Seek(uint aSeconds)
        {
            iProxyRadio.SeekSecondAbsolute(aSeconds);
        }
        public override void SeekRelative(int aSeconds)
        {
            iProxyRadio.SeekSecondRelative(aSeconds);
        }
        public override void SetRepeat(bool aValue)
        {
            throw new NotSupportedException();
        }
        public override void SetShuffle(bool aValue)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Receiver source: only play and stop are supported; pause and seek are forced off here and
    /// the info watcher never turns them on.
    /// </summary>
    internal class TransportControllerReceiver : TransportControllerSource
    {
        private IProxyReceiver iProxyReceiver;
        private IDisposable iWatcherTransportState;

        public TransportControllerReceiver(ITopologySource aSource, IWatchableTransportState aState, ohLog.ILog aLog)
            : base(aSource, aState, aLog)
        {
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // Flags are written after the transport state watcher is attached; HasTransportControl
            // stays true because play and stop still work.
            iSource.Device.Create<IProxyReceiver>(receiver =>
            {
                Do.Assert(!iDisposed, "disposed in callback");
                Do.Assert(iProxyReceiver == null, "iProxyReceiver != null in callback");
                iProxyReceiver = receiver;
                iWatcherTransportState = iProxyReceiver.TransportState.CreateWatcher((state) =>
                {
                    iState.TransportState.Update(state);
                });
                // The info watcher's duration updates leave pause and seek off for this source.
                iState.CanPause.Update(false);
                iState.CanSeek.Update(false);
                iState.CanNext.Update(false);
                iState.CanPrev.Update(false);
                iState.HasPlayMode.Update(false);
                iState.HasTransportControl.Update(true);
            }, cancellationTokenSource.Token);
        }
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            // Same guard as the other sources: the proxy and its watcher are either both set or
            // both unset.
            if (iProxyReceiver != null)
            {
                iWatcherTransportState.Dispose();
                iProxyReceiver.Dispose();
                iProxyReceiver = null;
            }
        }

        /// <summary>
        /// Play and Stop are the only commands forwarded to the receiver proxy; every other command
        /// throws NotSupportedException, matching the flags cleared in Subscribe.
        /// </summary>
        public override void Play()
        {
            iProxyReceiver.Play();
        }
        public override void Pause()
        {
            throw new NotSupportedException();
        }
        public override void Stop()
        {
            iProxyReceiver.Stop();
        }
        public override void Previous()
        {
            throw new NotSupportedException();
        }
        public override void Next()
        {
            throw new NotSupportedException();
        }
        public override void Seek(uint aSeconds)
        {
            throw new NotSupportedException();
        }
        public override void SeekRelative(int aSeconds)
        {
            throw new NotSupportedException();
        }
        public override void SetShuffle(bool aValue)
        {
            throw new NotSupportedException();
        }
        public override void SetRepeat(bool aValue)
        {
            throw new NotSupportedException();
        }
    }
}
