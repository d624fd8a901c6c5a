/*
 * Logs the player in through the authenticator. If the login neither faulted nor was cancelled, it
 * builds a TuneInClient over a new session and passes a TuneInMediaEndpoint wrapping it to the
 * success callback. The endpoint shares that one client with its sessions, its favourites manager
 * and its credential members, so a username or password set on the endpoint applies to all of
 * them. Favourite changes reported by the manager are raised again as EventFavouritesChanged.
 * Dispose releases the subscription, then the manager, then the client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.TuneIn.MediaEndpoint
{
    /// <summary>
    /// Builds the TuneIn endpoint once the player's credentials have logged in; a failed login is
    /// passed to the failure callback.
    /// </summary>
    public class TuneInMediaEndpointFactory
    {
        private readonly IStreamingServiceAuthenticator<TuneInCredentials> iAuthenticator;
        private readonly ITagManager iTagManager;
        private readonly IWatchableThread iThread;
        private readonly IRestApi iRestApi;
        private readonly TuneInSessionOptions iOptions;

        public TuneInMediaEndpointFactory(IStreamingServiceAuthenticator<TuneInCredentials> aAuthenticator, ITagManager aTagManager, IWatchableThread aThread,
            ohLog.ILog aLog, IRestApi aRestApi, TuneInSessionOptions aOptions)
        {
            iAuthenticator = aAuthenticator;
            iTagManager = aTagManager;
            iThread = aThread;
            iRestApi = aRestApi;
            iOptions = aOptions;
        }

        public void Create(CancellationToken aCancellationToken, Action<IProxyMediaEndpoint> aSuccess, Action<Exception> aFailure)
        {
            // This continuation runs on the thread pool, so aSuccess and aFailure are called there
            // and not on the watchable thread. If the login was cancelled, or the token was
            // cancelled while it ran, neither callback is called.
            iAuthenticator.Login(aCancellationToken).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // GetBaseException unwraps the task's AggregateException, so the caller gets
                    // the underlying error.
                    aFailure(t.Exception.GetBaseException());
                }
                else if (!t.IsCanceled && !aCancellationToken.IsCancellationRequested)
                {
                    // Each successful Create builds its own session and client; only the options
                    // and the REST API are shared.
                    var client = new TuneInClient(new TuneInSession(iRestApi, iOptions), iOptions);
                    aSuccess(new TuneInMediaEndpoint(iTagManager, iThread, client));
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// TuneIn as a media endpoint: its sessions browse the service from its home list and search
    /// stations, shows and the stations playing an artist. Favourites are the user's presets; they
    /// can be changed once the user's password has been verified and set.
    /// </summary>
    internal class TuneInMediaEndpoint : ITuneInEndpoint, IFavouritingRequiresAuthenticationEndpoint, IProxyMediaEndpointV1, IMediaEndpointFavourites
    {
        private readonly ITagManager iTagManager;
        private readonly IWatchableThread iThread;
        private readonly TuneInClient iClient;
        private readonly BrowseTreeSupport iSupport;
        private readonly TuneInFavouritesManager iFavouritesManager;
        private readonly IDisposable iFavouritesWatcher;

        public TuneInMediaEndpoint(ITagManager aTagManager, IWatchableThread aThread, TuneInClient aClient)
        {
            iTagManager = aTagManager;
            iThread = aThread;
            iClient = aClient;
            // The same codec string is the endpoint's Id, so datums built here belong to this
            // endpoint.
            iSupport = new BrowseTreeSupport(TuneInClient.kTuneInCodec, aTagManager);
            iFavouritesManager = new TuneInFavouritesManager(aThread, aClient, aTagManager);
            // The subscription is kept so Dispose can end it. Each change from the manager becomes
            // one EventFavouritesChanged with empty args.
            iFavouritesWatcher = iFavouritesManager.WhenFavouritesChange.Subscribe(_ => EventFavouritesChanged?.Invoke(this, EventArgs.Empty));
        }

        public string Id => TuneInClient.kTuneInCodec;

        public string Name => "TuneIn";

        public string ManufacturerName => "TuneIn";

        public IEnumerable<string> Attributes => new[] { "Browse", "Search" };

        public bool IsAuthenticated => iClient.IsAuthenticated;

        internal ITuneInFavouritesManager FavouritesManager => iFavouritesManager;

        public string Username
        {
            get { return iClient.Username; }
            // This writes straight to the shared client, so sessions that already exist use the
            // new name as well.
            set { iClient.Username = value; }
        }

        public string Password
        {
            set { iClient.Password = value; }
        }

        public Task<bool> Verify(string aPassword)
        {
            // This only asks the service whether the password is right. It is stored only when the
            // Password setter is called.
            return iClient.VerifyCredentials(aPassword);
        }

        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            // The session is created and handed over on the watchable thread. Every session shares
            // this endpoint's client and browse-tree support.
            iThread.Schedule(() => aCallback(new TuneInMediaEndpointSession(iTagManager, iThread, iClient, iSupport)));
        }

        /// <summary>
        /// TuneIn has no tabs: the callback is given none.
        /// </summary>
        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            aCallback(new string[0]);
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
            // The callback is scheduled whether the toggle succeeded, failed or was cancelled,
            // because the continuation has no options.
            iFavouritesManager.ToggleFavourited(aDatum, aState).ContinueWith(t => iThread.Schedule(aCallback));
        }

        public void Dispose()
        {
            // The subscription is dropped before the manager and the client it relies on are
            // disposed.
            iFavouritesWatcher.Dispose();
            iFavouritesManager.Dispose();
            iClient.Dispose();
        }
    }
}
