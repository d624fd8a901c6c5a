/*
 * Handles TuneIn favourites (user presets) for media items and exposes favourite folders through a
 * FolderProvider that it creates itself. ToggleFavourited reads the id from the query of the
 * item's Id and adds or removes the preset through TuneInClient. When the client reports success,
 * it rewrites the item's Favourited tag, and it then publishes the item's first type on
 * WhenFavouritesChange. Folder updates and additions are delegated to the FolderProvider, and
 * AddTo also marks the item favourited. Dispose cancels pending toggle continuations and disposes
 * the folder provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Reactive.Subjects;

using CyreTro.Os.App;

namespace CyreTro.TuneIn.MediaEndpoint
{
    internal class TuneInFavouritesManager : ITuneInFavouritesManager, IFolderProvider, IDisposable
    {

        readonly TuneInClient client;
        readonly ITagManager tagManager;
        readonly IFolderProvider folderProvider;
        readonly CancellationTokenSource cancellationTokenSource;
        readonly Subject<IEnumerable<ITag>> favouritesChangedObservable;

        const string kWorldwide = "linnproducts";
        const string kAustrailia = "linnproducts-australia";
        const string kBelgiumFL = "linnproducts-belgium-vlaanderen";
        const string kBelguinFR = "linnproducts-belgique";
        const string kFrance = "linnproducts-france";
        const string kGermany = "linnproducts-germany";
        const string kGermanyS = "linnproducts-germany-south";
        const string kGibraltar = "linnproducts-gibraltar";
        const string kItaly = "linnitalia";
        const string kJapan = "linnproducts-japan";
        const string kNetherlands = "linnproducts-netherlands";
        const string kNZ = "linnproducts-newzealand";
        const string kPoland = "linnproducts-poland";
        const string kPortugal = "linnproducts-portugal";
        const string kRussia = "linnproducts-russia";
        const string kSpain = "linnproducts-spain";
        const string kSwitzerland = "linnproducts-switzerland";
        const string kUK = "linnproducts-uk";
        const string kUSA = "linnproducts-usa";
        /// <summary>
        /// Usernames listed here are refused by CanFavourite even when signed in.
        /// </summary>
        string[] peldevioAccounts;

        public TuneInFavouritesManager(IWatchableThread watchanleThread, TuneInClient client, ITagManager tagManager)
        {
            this.client = client;
            this.tagManager = tagManager;
            folderProvider = new FolderProvider(watchanleThread, tagManager, client);
            cancellationTokenSource = new CancellationTokenSource();
            favouritesChangedObservable = new Subject<IEnumerable<ITag>>();
            peldevioAccounts = new string[] { kWorldwide, kAustrailia, kBelgiumFL, kBelguinFR, kFrance, kGermany, kGermanyS, kGibraltar, kItaly, kJapan, kNetherlands, kNZ, kPoland, kPortugal, kRussia, kSpain, kSwitzerland, kUK, kUSA };
        }

        public IObservable<IEnumerable<ITag>> WhenFavouritesChange
        {
            get {
                return favouritesChangedObservable;
            }
        }

        public bool CanFavourite(IMediaDatum datum)
        {
            // Short-circuit order matters: a null datum or empty Id returns false before the Id or
            // tag index is touched. The Favourited tag must already exist, so items lacking it can
            // never be favourited.
            return !string.IsNullOrEmpty(client.Username) && !peldevioAccounts.Contains(client.Username) && datum != null && !string.IsNullOrEmpty(datum.Id) && datum.Id.Contains("tunein.com") && datum[tagManager.Audio.Favourited] != null;
        }

        public bool IsFavourited(IMediaDatum datum)
        {
            // The last value of the tag is used; bool.Parse accepts the "True"/"False" text that
            // SetState writes.
            return datum[tagManager.Audio.Favourited] != null && bool.Parse(datum[tagManager.Audio.Favourited].Values.Last());
        }

        public Task ToggleFavourited(IMediaDatum datum, bool state)
        {
            return DoToggleFavourited(datum, state);
        }

        /// <summary>
        /// The cast requires a concrete MediaDatum; any other IMediaDatum implementation throws
        /// InvalidCastException.
        /// </summary>
        void SetState(IMediaDatum datum, bool state)
        {
            ((MediaDatum)datum).Add(tagManager.Audio.Favourited, state.ToString(), false);
        }

        Task DoToggleFavourited(IMediaDatum datum, bool state)
        {
            var uri = new Uri(datum.Id);
            // The leading '?' is trimmed before parsing; for example, the query "?id=s123&x=1"
            // yields an id of "s123".
            var parameters = Lri.ParseQuery(uri.Query.Trim(new[] { '?' }));
            var id = parameters["id"];
            // The type is captured before the request, so the notification uses the item's type as
            // it was when the toggle began.
            var type = datum.Type.Any() ? datum.Type.First() : null;

            Task<bool> task = null;
            if (state)
            {
                // The preset requests themselves take no token, so Dispose stops only the
                // continuation, not the HTTP call.
                task = client.AddUserPreset(id, CancellationToken.None);
            }
            else
            {
                task = client.RemoveUserPreset(id, CancellationToken.None);
            }

            // With OnlyOnRanToCompletion, a faulted or cancelled preset call skips both the tag
            // update and the notification. The returned task then ends cancelled, which hides the
            // original fault from callers.
            return task.ContinueWith(t =>
            {
                if (t.Result)
                {
                    SetState(datum, state);
                }

                // The notification is sent whenever the request completes, even when the client
                // returned false and the tag was left unchanged.
                if (type != null)
                {
                    favouritesChangedObservable.OnNext(new[] { type });
                }
            },
            cancellationTokenSource.Token,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
        }

        public void Update()
        {
            folderProvider.Update();
        }

        /// <summary>
        /// The item is marked favourited as soon as the FolderProvider call returns, without
        /// waiting for any server confirmation.
        /// </summary>
        public void AddTo(string aFolderId, IMediaDatum aDatum)
        {
            folderProvider.AddTo(aFolderId, aDatum);
            SetState(aDatum, true);
            
        }

        public IWatchable<IEnumerable<IFolder>> WatchableFolders
        {
            get { return folderProvider.WatchableFolders; }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling before disposing makes any toggle continuation that has not yet
                // started end cancelled instead of touching disposed state.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                
                ((IDisposable)folderProvider).Dispose();
            }
        }

        #endregion
    }
}
