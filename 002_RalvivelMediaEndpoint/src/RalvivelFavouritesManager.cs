/*
 * Reads and flips the favourite state of browse items. CanFavourite and IsFavourited inspect two
 * tags on a datum: the favourited flag and the favourite endpoint. ToggleFavourited sends a
 * request to that endpoint through the client, then rewrites both tags so that the next toggle
 * calls the opposite action. Each completed toggle pushes the favourites tag to
 * WhenFavouritesChange subscribers. All pending requests share one cancellation source, which
 * Dispose cancels; after that, the query and toggle methods assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace Ralvivel.MediaEndpoint
{
    internal class RalvivelFavouritesManager : IRalvivelFavouritesManager, IDisposable
    {
        /// <summary>
        /// Path fragments that PatchRalvivelFavouriteEndpoint swaps after a successful request, so
        /// an endpoint is expected to contain one of them.
        /// </summary>
        internal const string kFavouriteEndpointPath = "insert";
        internal const string kUnfavouriteEndpointPath = "remove";

        private readonly ILog log;
        private readonly IRalvivelClient client;
        private readonly ITagManager tagManager;
        private readonly IBrowseTreeSupport browseTreeSupport;
        /// <summary>
        /// Its token covers both the request and the continuation that updates the datum, so
        /// cancelling it on Dispose stops both.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Disposed together with the manager.
        /// </summary>
        private readonly System.Reactive.Subjects.Subject<IEnumerable<ITag>> observableFavouritesChanged;

        private bool disposed;

        public RalvivelFavouritesManager(ILog log, ITagManager tagManager, IRalvivelClient client, IBrowseTreeSupport browseTreeSupport)
        {
            this.log = log;
            this.client = client;
            this.tagManager = tagManager;
            this.browseTreeSupport = browseTreeSupport;

            this.disposed = false;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.observableFavouritesChanged = new System.Reactive.Subjects.Subject<IEnumerable<ITag>>();
        }

        public IObservable<IEnumerable<ITag>> WhenFavouritesChange => this.observableFavouritesChanged;

        /// <summary>
        /// Returns false for null or unsupported data instead of asserting. A datum qualifies only
        /// when both the favourited tag and the favourite endpoint tag are present, whatever their
        /// values.
        /// </summary>
        public bool CanFavourite(IMediaDatum datum)
        {
            Do.Assert(!this.disposed, "Already disposed.");
            if (datum == null)
            {
                return false;
            }

            if (this.browseTreeSupport.Supports(datum))
            {
                var favouritedTag = datum[this.tagManager.Audio.Favourited];
                var favouriteEndpointTag = datum[this.tagManager.Browse.Favourites];

                return ((favouritedTag != null) && (favouriteEndpointTag != null));
            }

            return false;
        }

        /// <summary>
        /// Unlike CanFavourite, this asserts on null or unsupported data. It reads the last value
        /// of the favourited tag. A missing tag, an empty value or text that bool.TryParse rejects
        /// all count as not favourited, while "True" or "true" counts as favourited.
        /// </summary>
        public bool IsFavourited(IMediaDatum datum)
        {
            Do.Assert(!this.disposed, "Already disposed");
            Do.Assert(datum != null, "Null datum");
            Do.Assert(this.browseTreeSupport.Supports(datum), "Datum not supported");

            var favouritedTag = datum[this.tagManager.Audio.Favourited];
            var value = favouritedTag?.Values?.Last() ?? string.Empty;

            bool favourited;

            if (!bool.TryParse(value, out favourited))
            {
                return false;
            }

            return favourited;
        }

        /// <summary>
        /// shouldFavourite is only written to the datum afterwards. Which action the server
        /// performs depends on the endpoint tag's last value, not on this flag.
        /// </summary>
        public Task ToggleFavourited(IMediaDatum datum, bool shouldFavourite)
        {
            Do.Assert(!this.disposed, "Already disposed");
            Do.Assert(this.browseTreeSupport.Supports(datum), "Datum not supported");

            var uriTag = datum[this.tagManager.Browse.Favourites];
            var favouriteEndpoint = uriTag?.Values?.Last() ?? string.Empty;

            // A missing or empty endpoint gives back an already-faulted task rather than throwing,
            // so callers see the error when they await it.
            if (string.IsNullOrEmpty(favouriteEndpoint))
            {
                return Task.FromException(new Exception("Datum had no favourite endpoint information"));
            }

            // The returned task is the continuation. It faults with the request's base exception
            // after logging it, and it is cancelled if the request is cancelled or the manager is
            // disposed before the continuation runs.
            return this.client.MakeFavouriteRequest(favouriteEndpoint, this.cancellationTokenSource.Token)
                   .ContinueWith(t =>
                   {
                       if (t.IsFaulted)
                       {
                           var exception = t.Exception.GetBaseException();
                           this.log.With(nameof(RalvivelFavouritesManager), nameof(ToggleFavourited)).Write("Failed to favourite Ralvivel item.", exception);
                           throw exception;
                       }

                       // Only a concrete MediaDatum gets its tags updated; any other IMediaDatum
                       // is left unchanged, but the change event still fires.
                       var mutableDatum = datum as MediaDatum;

                       if (mutableDatum != null)
                       {
                           mutableDatum.Add(this.tagManager.Audio.Favourited, shouldFavourite.ToString());

                           // Flips the endpoint so that the next call does the reverse; for
                           // example, "…/insert?id=5" becomes "…/remove?id=5".
                           var newFavouriteEndpoint = PatchRalvivelFavouriteEndpoint(favouriteEndpoint);
                           mutableDatum.Add(this.tagManager.Browse.Favourites, newFavouriteEndpoint);
                       }

                       this.observableFavouritesChanged.OnNext(new[] { this.tagManager.Browse.Favourites });
                   }, 
                   this.cancellationTokenSource.Token,
                   TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled,
                   TaskScheduler.Default);
        }

        /// <summary>
        /// The favourite fragment is checked first, so an endpoint containing both fragments is
        /// treated as a favourite endpoint. Replace swaps every occurrence of the matched fragment.
        /// </summary>
        private static string PatchRalvivelFavouriteEndpoint(string endpoint)
        {
            if (endpoint.Contains(kFavouriteEndpointPath))
            {
                return endpoint.Replace(kFavouriteEndpointPath, kUnfavouriteEndpointPath);
            }

            if (endpoint.Contains(kUnfavouriteEndpointPath))
            {
                return endpoint.Replace(kUnfavouriteEndpointPath, kFavouriteEndpointPath);
            }

            Do.Assert(false, "Invalid endpoint given.");

            return null;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything. The source is cancelled before it is
        /// disposed, so pending continuations end cancelled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.disposed = true;
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource.Dispose();
                this.observableFavouritesChanged.Dispose();
            }
        }
    }
}
