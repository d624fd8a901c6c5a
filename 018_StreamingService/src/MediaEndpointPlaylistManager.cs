/*
 * Holds two separate registries keyed by service ID: playlist handlers, taken from endpoints that
 * implement IMediaEndpointPlaylists, and playlist checkers registered on their own. No locking is
 * done here. Lookups assert that the entry exists before indexing, and Dispose asserts that both
 * registries were emptied first.
 */
using System;
using System.Collections.Generic;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService
{
    public class MediaEndpointPlaylistManager : IMediaEndpointPlaylistManager
    {
        private readonly Dictionary<string, IMediaEndpointPlaylists> playlistHandlers;
        private readonly Dictionary<string, IMediaEndpointPlaylistsChecker> playlistCheckers;

        public MediaEndpointPlaylistManager()
        {
            playlistHandlers = new Dictionary<string, IMediaEndpointPlaylists>();
            playlistCheckers = new Dictionary<string, IMediaEndpointPlaylistsChecker>();
        }

        public bool IsRegistered(string endpointId)
        {
            return !string.IsNullOrEmpty(endpointId) && playlistHandlers.ContainsKey(endpointId);
        }

        public bool IsRegistered(IProxyMediaEndpoint endpoint)
        {
            // A null endpoint gives a null Id, which the string overload treats as not registered.
            return IsRegistered(endpoint?.Id);
        }

        public bool IsCheckerRegistered(string endpointId)
        {
            return !string.IsNullOrEmpty(endpointId) && playlistCheckers.ContainsKey(endpointId);
        }

        public bool Register(IProxyMediaEndpoint endpoint)
        {
            Do.Assert(endpoint != null, $"Can't register an empty endpoint");
            Do.Assert(!IsRegistered(endpoint.Id), $"Can't register an already registered endpoint");

            var playlists = endpoint as IMediaEndpointPlaylists;

            if (playlists != null)
            {
                // The handler is stored under its ServiceId, so IsRegistered, GetHandlerFor and
                // UnRegister find it by that value. An endpoint without playlist support is not
                // stored, and false tells the caller so.
                playlistHandlers.Add(playlists.ServiceId, playlists);
                return true;
            }

            return false;
        }

        public void UnRegister(IProxyMediaEndpoint endpoint)
        {
            Do.Assert(endpoint != null, $"Can't unregister an empty endpoint");
            Do.Assert(IsRegistered(endpoint.Id), $"Can't unregister an endpoint not already registered");

            var playlists = endpoint as IMediaEndpointPlaylists;
            playlistHandlers.Remove(playlists.ServiceId);
        }

        public void RegisterChecker(IMediaEndpointPlaylistsChecker checker)
        {
            Do.Assert(checker != null, $"Can't register a null checker");
            Do.Assert(!IsCheckerRegistered(checker.ServiceId), $"Can't register and already registered checker");

            playlistCheckers.Add(checker.ServiceId, checker);
        }

        public void UnRegisterChecker(IMediaEndpointPlaylistsChecker checker)
        {
            Do.Assert(checker != null, $"Can't unregister a NULL checker");

            // Delegates to the string overload, which asserts that the checker is currently
            // registered under its ServiceId.
            UnRegisterChecker(checker.ServiceId);
        }

        public void UnRegisterChecker(string endpointId)
        {
            Do.Assert(!string.IsNullOrEmpty(endpointId), "No endpointId given");
            Do.Assert(IsCheckerRegistered(endpointId), $"Can't unregister a checker not already registered");

            playlistCheckers.Remove(endpointId);
        }

        public IMediaEndpointPlaylists GetHandlerFor(string endpointId)
        {
            Do.Assert(IsRegistered(endpointId));
            // If execution passes the assert with the ID absent, the indexer throws
            // KeyNotFoundException.
            return playlistHandlers[endpointId];
        }

        public IMediaEndpointPlaylistsChecker GetCheckerFor(string endpointId)
        {
            Do.Assert(IsCheckerRegistered(endpointId));
            return playlistCheckers[endpointId];
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path checks anything; with false it does nothing. Every handler and
        /// checker must be removed through UnRegister and UnRegisterChecker before this runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Do.Assert(playlistHandlers.Count == 0, $"Endpoint(s) are still registered");
                Do.Assert(playlistCheckers.Count == 0, $"Checker(s) are still registered");
            }
        }
    }
}
