/*
 * Connects TIDAL to the media endpoint framework in two stages. The factory waits for the
 * authenticator's login, then uses the resulting credentials to build a TidalSession and
 * TidalClient, and from them a TidalMediaEndpoint. The endpoint owns one cancellation token
 * source, one browse-tree support (through its datum factory) and one favourites manager, and
 * hands all three, with the client, to every session it creates. Favourite changes reported by the
 * manager are raised as EventFavouritesChanged, and Dispose tears the shared parts down in an
 * order that stops work before releasing what that work uses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// Builds the TIDAL endpoint once the authenticator has logged in; a failed login is passed to
    /// the failure callback.
    /// </summary>
    public class TidalMediaEndpointFactory
    {
        private readonly IStreamingServiceAuthenticator<TidalCredentials> iAuthenticator;
        private readonly ITagManager iTagManager;
        private readonly IWatchableThread iThread;
        private readonly Func<string[], ILocalisation> iLocalisation;
        private readonly ohLog.ILog iLog;
        private readonly IRestApi iRestApi;
        private readonly TidalSessionOptions iOptions;

        public TidalMediaEndpointFactory(IStreamingServiceAuthenticator<TidalCredentials> aAuthenticator, ITagManager aTagManager, IWatchableThread aThread,
            Func<string[], ILocalisation> aLocalisation, ohLog.ILog aLog, IRestApi aRestApi, TidalSessionOptions aOptions)
        {
            iAuthenticator = aAuthenticator;
            iTagManager = aTagManager;
            iThread = aThread;
            iLocalisation = aLocalisation;
            iLog = aLog;
            iRestApi = aRestApi;
            iOptions = aOptions;
        }

        public void Create(CancellationToken aCancellationToken, Action<IProxyMediaEndpoint> aSuccess, Action<Exception> aFailure)
        {
            // The continuation runs on the default scheduler, not on the caller's context. A
            // cancelled login, or one whose token has been cancelled, calls neither callback, so
            // the caller hears nothing in that case.
            iAuthenticator.Login(aCancellationToken).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException held by the faulted task and
                    // passes on the innermost error.
                    aFailure(t.Exception.GetBaseException());
                }
                else if (!t.IsCanceled && !aCancellationToken.IsCancellationRequested)
                {
                    var client = new TidalClient(new TidalSession(iRestApi, t.Result, iAuthenticator), iOptions);
                    aSuccess(new TidalMediaEndpoint(iTagManager, iThread, client, iLocalisation, iLog));
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The TIDAL service as a media endpoint: its sessions browse the five tabs (what's new,
    /// rising, genres, moods, my TIDAL) and search; its favourites are the user's TIDAL favourites.
    /// </summary>
    internal class TidalMediaEndpoint : IProxyMediaEndpoint, IProxyMediaEndpointV1, IMediaEndpointFavourites
    {
        private readonly ITagManager iTagManager;
        private readonly IWatchableThread iThread;
        private readonly TidalClient iClient;
        private readonly Func<string[], ILocalisation> iLocalisation;
        private readonly ohLog.ILog iLog;
        private readonly TidalMediaDatumFactory iFactory;
        private readonly TidalFavouritesManager iFavouritesManager;
        private readonly CancellationTokenSource iCancellationTokenSource;
        private readonly IDisposable iFavouritesWatcher;

        public TidalMediaEndpoint(ITagManager aTagManager, IWatchableThread aThread, TidalClient aClient, Func<string[], ILocalisation> aLocalisation, ohLog.ILog aLog)
        {
            iTagManager = aTagManager;
            iThread = aThread;
            iClient = aClient;
            iLocalisation = aLocalisation;
            iLog = aLog;
            iCancellationTokenSource = new CancellationTokenSource();
            // The support is built once with the TIDAL codec as its id and is shared by the datum
            // factory and the favourites manager. This way the keys the factory writes are the
            // same ones the manager reads back.
            iFactory = new TidalMediaDatumFactory(aTagManager, new BrowseTreeSupport(TidalClient.kTidalCodec, aTagManager));
            iFavouritesManager = new TidalFavouritesManager(aClient, iFactory.Support, iCancellationTokenSource.Token);
            // The subscription is kept so Dispose can end it. The event carries no detail of which
            // kinds changed.
            iFavouritesWatcher = iFavouritesManager.WhenFavouritesChange.Subscribe(_ => EventFavouritesChanged?.Invoke(this, EventArgs.Empty));
        }

        public string Id => TidalClient.kTidalCodec;

        public string Name => "TIDAL";

        public string ManufacturerName => "TIDAL";

        public IEnumerable<string> Attributes => new[] { "Browse", "List", "Search", "Tabs" };

        internal IFavouritesManager FavouritesManager => iFavouritesManager;

        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            // Each session is created on the watchable thread. Its localisation is picked by its
            // own locale, but the client, token, favourites manager and datum factory are shared
            // across all sessions.
            iThread.Schedule(() => aCallback(new TidalMediaEndpointSession(iTagManager, iThread, iClient, iLocalisation(aLocale), iCancellationTokenSource.Token, iFavouritesManager, iLog, iFactory)));
        }

        /// <summary>
        /// Each tab is "name,tag id", the tag that the session lists for it; the callback runs at
        /// once.
        /// </summary>
        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            var localisation = iLocalisation(aLocale);
            aCallback(new[]
            {
                localisation.WhatsNewTab + "," + iTagManager.Browse.Featured.Id,
                localisation.TidalRisingTab + "," + iTagManager.Browse.Rising.Id,
                localisation.GenreTab + "," + iTagManager.Audio.Genre.Id,
                localisation.PlaylistTab + "," + iTagManager.Playlist.Playlist.Id,
                localisation.MyTidalTab + "," + iTagManager.Browse.Favourites.Id
            });
        }

        public event EventHandler EventFavouritesChanged;

        public bool CanFavourite(IMediaDatum aDatum)
        {
            return iFavouritesManager.CanFavourite(aDatum);
        }

        public bool IsFavourited(IMediaDatum aDatum)
        {
            return iFavouritesManager.IsFavourited(aDatum);
        }

        /// <summary>
        /// The callback runs on the watchable thread once the service has answered.
        /// </summary>
        public void ToggleFavourited(IMediaDatum aDatum, bool aState, Action aCallback)
        {
            // ContinueWith runs whether the change succeeded, failed or was cancelled, so the
            // callback is always scheduled, and the outcome is not passed on.
            iFavouritesManager.SetFavourited(aDatum, aState).ContinueWith(t => iThread.Schedule(aCallback));
        }

        public void Dispose()
        {
            // Unsubscribing first keeps a late favourites change from raising the event during
            // teardown. Cancelling next stops requests still using the shared token before the
            // manager and client are disposed. The token source goes last because those parts hold
            // its token.
            iFavouritesWatcher.Dispose();
            iCancellationTokenSource.Cancel();
            iFavouritesManager.Dispose();
            iClient.Dispose();
            iCancellationTokenSource.Dispose();
        }
    }
}
