/*
 * Keeps one watchable slot per endpoint id, so consumers can watch an id before or after its
 * endpoint exists. MediaEndpoint and Register both create the slot on first use, and after that
 * the same Watchable instance is returned for that id. Register and UnRegister then change what
 * the slot holds rather than replacing the slot. An empty NeverNull means "no endpoint", so
 * watchers see registration and removal in place.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MediaEndpointManager : IMediaEndpointManager, IDisposable
    {
        /// <summary>
        /// These are the ids under which endpoints are registered. Model uses kPlaylists for the
        /// playlist manager's endpoint.
        /// </summary>
        public const string kMusic = "music";

        public const string kTidal = "tidal";
        public const string kQobuz = "qobuz";
        public const string kTuneIn = "tunein";
        public const string kPlaylists = "playlists";
        public const string kCalmRadio = "calmradio";
        public const string kDeezer = "deezer.com";
        public const string kRalvivelRadio = "ralvivel.radio";

        private readonly IWatchableThread iThread;
        /// <summary>
        /// Slots keyed by endpoint id. Entries are only added, never removed, until Dispose clears
        /// them all.
        /// </summary>
        private readonly Dictionary<string, Watchable<INeverNull<IProxyMediaEndpoint>>> iMediaEndpoints;

        public MediaEndpointManager(IWatchableThread aThread)
        {
            iThread = aThread;
            iMediaEndpoints = new Dictionary<string, Watchable<INeverNull<IProxyMediaEndpoint>>>();
        }

        /// <summary>
        /// Disposes every slot before clearing, so watchables handed out earlier by MediaEndpoint
        /// are disposed too.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, Watchable<INeverNull<IProxyMediaEndpoint>>> item in iMediaEndpoints)
            {
                item.Value.Dispose();
            }
            iMediaEndpoints.Clear();
        }

        public IWatchable<INeverNull<IProxyMediaEndpoint>> MediaEndpoint(string aId)
        {
            Watchable<INeverNull<IProxyMediaEndpoint>> wMediaEndpoint;
            if (iMediaEndpoints.TryGetValue(aId, out wMediaEndpoint))
            {
                return (wMediaEndpoint);
            }
            // With no slot yet, this creates an empty one named "endpoint-<id>" and stores it. A
            // later Register for the same id then updates this instance and reaches its watchers.
            wMediaEndpoint = new Watchable<INeverNull<IProxyMediaEndpoint>>(iThread, string.Format("endpoint-{0}", aId), new NeverNull<IProxyMediaEndpoint>());
            iMediaEndpoints[aId] = wMediaEndpoint;

            return wMediaEndpoint;
        }

        public void Register(string aId, IProxyMediaEndpoint aMediaEndpoint)
        {
            Watchable<INeverNull<IProxyMediaEndpoint>> wMediaEndpoint;
            if (iMediaEndpoints.TryGetValue(aId, out wMediaEndpoint))
            {
                // Updating the existing slot keeps earlier subscribers attached to it.
                wMediaEndpoint.Update(new NeverNull<IProxyMediaEndpoint>(aMediaEndpoint));
            }
            else
            {
                wMediaEndpoint = new Watchable<INeverNull<IProxyMediaEndpoint>>(iThread, string.Format("endpoint-{0}", aId), new NeverNull<IProxyMediaEndpoint>(aMediaEndpoint));
                iMediaEndpoints[aId] = wMediaEndpoint;
            }
        }

        public void UnRegister(string aId)
        {
            // Empties the slot rather than removing it, so watchers stay subscribed and a later
            // Register refills it. An id that never got a slot throws KeyNotFoundException.
            iMediaEndpoints[aId].Update(new NeverNull<IProxyMediaEndpoint>());
        }
    }
} // namespace Kazoo.Core
