/*
 * Presents Calm Radio as a tabbed media endpoint and keeps a cached set of the user's favourite
 * channel ids. The set is read from the client at construction and again after each add or remove.
 * Each successful read replaces the whole set on the watchable thread and raises
 * EventFavouritesChanged, so IsFavourited answers from the last successful read. Sessions are
 * built on request around the shared client and browse-tree support, and disposing the endpoint
 * disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// Calm Radio as a media endpoint: two tabs, the categories and the user's favourite channels,
    /// which it adds and removes. It owns the client its sessions share.
    /// </summary>
    class CalmRadioMediaEndpoint : IProxyMediaEndpoint, IProxyMediaEndpointV1, IMediaEndpointFavourites
    {
        internal const string kId = "calmradio";

        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly CalmRadioClient iClient;
        readonly BrowseTreeSupport iSupport;
        /// <summary>
        /// Replaced as a whole and never changed in place, and only on the watchable thread; it
        /// stays empty until the first read succeeds.
        /// </summary>
        HashSet<string> iFavourites = new HashSet<string>();

        public CalmRadioMediaEndpoint(ITagManager aTagManager, IWatchableThread aWatchableThread, CalmRadioClient aClient)
        {
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;
            iClient = aClient;
            // The same support object is handed to each session created in CreateSession.
            iSupport = new BrowseTreeSupport(kId, aTagManager);
            ReadFavourites(null);
        }

        public event EventHandler EventFavouritesChanged;

        /// <summary>
        /// The channels (this endpoint's stations) can be favourited.
        /// </summary>
        public bool CanFavourite(IMediaDatum aDatum)
        {
            return aDatum != null && iSupport.Supports(aDatum) && iSupport.GetDatumType(aDatum) == EDatumType.radioStation;
        }

        public bool IsFavourited(IMediaDatum aDatum)
        {
            return CanFavourite(aDatum) && iFavourites.Contains(iSupport.GetKeyId(aDatum));
        }

        /// <summary>
        /// The favourites are read again once the service has answered; then aCallback runs.
        /// </summary>
        public void ToggleFavourited(IMediaDatum aDatum, bool aState, Action aCallback)
        {
            // The requested state is sent without checking IsFavourited. The favourites are read
            // again whether the add or delete succeeded or failed, so the set follows what the
            // service reports.
            var id = iSupport.GetKeyId(aDatum);
            (aState ? iClient.AddUserFavouriteChannel(id, CancellationToken.None) : iClient.DeleteUserFavouriteChannel(id, CancellationToken.None))
                .ContinueWith(t => ReadFavourites(aCallback), TaskScheduler.Default);
        }

        void ReadFavourites(Action aCallback)
        {
            iClient.GetFavourites(CancellationToken.None).ContinueWith(t => iWatchableThread.Schedule(() =>
            {
                // A failed or cancelled read keeps the previous set and raises no event, but
                // aCallback still runs, so a toggle's caller is always called back.
                if (t.IsCompletedSuccessfully)
                {
                    iFavourites = new HashSet<string>(t.Result);
                    EventFavouritesChanged?.Invoke(this, EventArgs.Empty);
                }
                aCallback?.Invoke();
            }), TaskScheduler.Default);
        }

        public string Id => kId;
        public string Name => "Calm Radio";
        public string ManufacturerName => "Calm Radio";
        public IEnumerable<string> Attributes => new[] { "Browse", "List", "Tabs" };

        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            var session = new CalmRadioMediaEndpointSession(iTagManager, iWatchableThread, iClient, iSupport);
            // The session is ready at once, yet the callback is scheduled on the watchable thread
            // rather than run here.
            iWatchableThread.Schedule(() => aCallback(session));
        }

        /// <summary>
        /// Each tab is "name,tag id"; the callback runs before this returns.
        /// </summary>
        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            aCallback(new[]
            {
                "Categories," + iTagManager.Audio.Genre.Id,
                "My Calm Radio," + iTagManager.Browse.Favourites.Id
            });
        }

        public void Dispose()
        {
            iClient.Dispose();
        }
    }
}
