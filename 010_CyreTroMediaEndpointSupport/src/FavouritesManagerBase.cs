/*
 * Base for favourites managers. It keeps one IFavouritesCollection per type tag and routes
 * lookups, signals and add/remove requests to the collection for a datum's type. Changed type tags
 * are published through WhenFavouritesChange. Subclasses map a datum to its type and id and do the
 * refresh work in DoRefreshFavourites. RefreshFavourites limits how often that work runs by
 * refreshTimeout and allows one refresh at a time, then publishes the tags the subclass reported
 * as changed. Registered collections are disposed together with the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public abstract class FavouritesManagerBase : IFavouritesManager, IDisposable
    {
        /// <summary>
        /// Compared in minutes against the time since the last refresh started.
        /// </summary>
        private readonly TimeSpan refreshTimeout;
        private readonly Subject<IEnumerable<ITag>> favouritesChangedObservable;
        /// <summary>
        /// Guards only the refreshInProgress flag.
        /// </summary>
        private object lockObject;
        private bool refreshInProgress;
        /// <summary>
        /// Starts at MinValue so the first refresh is never held back by the timeout.
        /// </summary>
        private DateTime lastRefreshed;

        protected readonly ITagManager tagManager;
        protected readonly Dictionary<ITag, IFavouritesCollection> collections;
        protected abstract ITag GetTypeFromDatum(IMediaDatum datum);

        protected abstract string GetIdFromDatum(IMediaDatum datum);

        public abstract bool IsFavourited(IMediaDatum datum);

        public abstract bool CanFavourite(IMediaDatum datum);

        /// <summary>
        /// Implementations add the tags of collections whose contents changed to the list; they are
        /// published once the returned task completes.
        /// </summary>
        protected abstract Task DoRefreshFavourites(List<ITag> updatedCollections);

        public FavouritesManagerBase(TimeSpan refreshTimeout)
        {
            this.refreshTimeout = refreshTimeout;

            // Each manager creates its own TagManager for tagging datums.
            tagManager = new TagManager();
            collections = new Dictionary<ITag, IFavouritesCollection>();
            favouritesChangedObservable = new Subject<IEnumerable<ITag>>();
            lockObject = new object();
            refreshInProgress = false;
            lastRefreshed = DateTime.MinValue;
        }

        public IEnumerable<ITag> SupportedFavouriteTypes => collections.Keys;

        public IObservable<IEnumerable<ITag>> WhenFavouritesChange => favouritesChangedObservable;

        public void RegisterFavourites(IFavouritesCollection collection)
        {
            RegisterFavourites(new IFavouritesCollection[] { collection });
        }

        public void RegisterFavourites(IEnumerable<IFavouritesCollection> collections)
        {
            foreach (var collection in collections)
            {
                // Dictionary.Add throws on a repeated type tag, so each type can be registered
                // only once.
                this.collections.Add(collection.Type, collection);
            }
        }

        public virtual Task<IEnumerable<string>> GetFavourites(ITag type)
        {
            if (collections.ContainsKey(type))
            {
                // An unknown type throws synchronously instead of returning a faulted task.
                return Task.FromResult(collections[type].FavouriteIds);
            }

            throw new InvalidOperationException("FavouritesManager attempted to get the favourites for: " +
                                                type +
                                                ", but contains not collection for that type.");
        }

        public void Signal(ITag type)
        {
            Signal(type, false);
        }

        public void Signal(ITag type, bool forcedRefresh)
        {
            if (collections.ContainsKey(type))
            {
                collections[type].Refresh(forcedRefresh);
                return;
            }

            throw new InvalidOperationException("FavouritesManager attempted to signal the favourites for: " +
                                                type +
                                                ", but contains not collection for that type.");
        }

        public virtual Task<bool> SetFavourited(IMediaDatum datum, bool shouldFavourite)
        {
            var datumType = GetTypeFromDatum(datum);
            var datumId = GetIdFromDatum(datum);

            // A datum whose type has no collection gets false without contacting anything.
            Task<bool> result = Task.FromResult(false);

            if (collections.ContainsKey(datumType))
            {
                if (shouldFavourite)
                {
                    result = collections[datumType].AddFavourite(datumId);
                }
                else
                {
                    result = collections[datumType].RemoveFavourite(datumId);
                }
            }
            
            //we want the caller to get the result of the favorite push, but also ensure the refresh happens.
            //once the refresh is done, we want to change state, but make sure the task update takes priority.
            return result.ContinueWith(t =>
            {
                // Runs after the add or remove finishes and forces a refresh regardless of the
                // timeout; reading t.Result rethrows if the add or remove failed.
                collections[datumType].Refresh(true);

                if (t.Result)
                {
                    // The datum's own Favourited tag changes only when the service reported
                    // success.
                    SetFavouriteState(datum, shouldFavourite);
                }
                
                return t.Result;
            });
        }
        
        public virtual Task<bool> IsFavouritedAsync(IMediaDatum datum)
        {
            return Task.FromResult(IsFavourited(datum));
        }

        public virtual Task<bool> CanFavouriteAsync(IMediaDatum datum)
        {
            return Task.FromResult(CanFavourite(datum));
        }

        protected void OnFavouritesChanged(ITag collectionChanged)
        {
            OnFavouritesChanged(new ITag[] { collectionChanged });
        }

        protected void OnFavouritesChanged(IEnumerable<ITag> collectionsChanged)
        {
            favouritesChangedObservable.OnNext(collectionsChanged);
        }
        
        /// <summary>
        /// Returns true when a refresh was started, not when it has finished. With a 5-minute
        /// timeout, a call 3 minutes after the last refresh returns false unless forced, and a call
        /// 6 minutes after starts one.
        /// </summary>
        protected Task<bool> RefreshFavourites(bool forcedRefresh)
        {
            var updatedCollections = new List<ITag>();

            var timeSinceLastRefresh = (DateTime.Now - lastRefreshed);

            if ((timeSinceLastRefresh.TotalMinutes > refreshTimeout.TotalMinutes) || forcedRefresh)
            {
                lock (lockObject)
                {
                    // A refresh that is already running makes this call return false, even when
                    // forced.
                    if (refreshInProgress)
                    {
                        return Task.FromResult(false);
                    }

                    refreshInProgress = true;
                }
                
                // The timestamp is taken at the start, so a refresh still running counts as
                // recent.
                lastRefreshed = DateTime.Now;

                // ContinueWith runs whether DoRefreshFavourites succeeds or faults, so the
                // in-progress flag is always cleared.
                DoRefreshFavourites(updatedCollections).ContinueWith(_ =>
                {
                    lock (lockObject)
                    {
                        refreshInProgress = false;
                    }

                    if (updatedCollections.Any())
                    {
                        OnFavouritesChanged(updatedCollections);
                    }
                });

                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
 
        private void SetFavouriteState(IMediaDatum datum, bool isFavourited)
        {
            // Only concrete MediaDatum instances can be tagged; other IMediaDatum implementations
            // are left unchanged.
            var clonable = datum as MediaDatum;

            if (clonable != null)
            {
                // The state is stored as the strings "True" or "False".
                clonable.Add(tagManager.Audio.Favourited, isFavourited.ToString(), false);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposes every registered collection, empties the map and disposes the change
            // subject.
            if (disposing)
            {
                foreach (var collection in collections.Values)
                {
                    collection.Dispose();
                }
                collections.Clear();

                favouritesChangedObservable.Dispose();
            }
        }
    }
}
