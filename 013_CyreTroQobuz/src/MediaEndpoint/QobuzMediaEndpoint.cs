/*
 * Wraps one signed-in Qobuz client as a media endpoint. Sessions, favourites and tabs share that
 * client and one datum factory keyed by the endpoint id. Favourites are handed to QobuzFavourites,
 * whose change callback raises this endpoint's EventFavouritesChanged. Disposing the endpoint
 * disposes the client its sessions were given.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// The Qobuz service as a media endpoint: three tabs (Discover, Purchased, My Qobuz), search and
    /// the user's favourites. It owns the client its sessions share.
    /// </summary>
    class QobuzMediaEndpoint : IProxyMediaEndpoint, IProxyMediaEndpointV1, IMediaEndpointFavourites
    {
        internal const string kId = "qobuz";

        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly QobuzClient iClient;
        readonly Func<string[], ILocalisation> iLocalisation;
        readonly QobuzMediaDatumFactory iFactory;
        readonly QobuzFavourites iFavourites;

        public QobuzMediaEndpoint(ITagManager aTagManager, IWatchableThread aWatchableThread, QobuzClient aClient, Func<string[], ILocalisation> aLocalisation)
        {
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;
            iClient = aClient;
            iLocalisation = aLocalisation;
            iFactory = new QobuzMediaDatumFactory(kId, aTagManager);
            // The lambda reads the event when favourites change, not now, so handlers added after
            // construction are still called; with none attached, ?. skips the call.
            iFavourites = new QobuzFavourites(aWatchableThread, aClient, iFactory.Support, () => EventFavouritesChanged?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler EventFavouritesChanged;

        public bool CanFavourite(IMediaDatum aDatum) => iFavourites.CanFavourite(aDatum);

        public bool IsFavourited(IMediaDatum aDatum) => iFavourites.IsFavourited(aDatum);

        /// <summary>
        /// The callback runs on the watchable thread once the service has answered.
        /// </summary>
        public void ToggleFavourited(IMediaDatum aDatum, bool aState, Action aCallback) => iFavourites.Toggle(aDatum, aState, aCallback);

        public string Id => kId;
        public string Name => "Qobuz";
        public string ManufacturerName => "Qobuz";
        public IEnumerable<string> Attributes => new[] { "Browse", "List", "Search", "Tabs" };

        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            // The session is built at once on the caller's thread with texts for aLocale; only the
            // callback is scheduled, so it reaches the caller later on the watchable thread.
            var session = new QobuzMediaEndpointSession(iTagManager, iWatchableThread, iClient, iFactory, iLocalisation(aLocale));
            iWatchableThread.Schedule(() => aCallback(session));
        }

        /// <summary>
        /// Each tab is "name,tag id"; the callback runs before this returns.
        /// </summary>
        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            // For example, a Discover name of "Discover" and a featured tag id of 12 give the
            // entry "Discover,12".
            var localisation = iLocalisation(aLocale);
            aCallback(new[]
            {
                localisation.DiscoverTab + "," + iTagManager.Browse.Featured.Id,
                localisation.PurchasedTab + "," + iTagManager.Audio.Availability.Id,
                localisation.MyQobuzTab + "," + iTagManager.Browse.Favourites.Id
            });
        }

        public void Dispose()
        {
            iClient.Dispose();
        }
    }
}
