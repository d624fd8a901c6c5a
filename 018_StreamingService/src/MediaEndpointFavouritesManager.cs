/*
 * Keeps a registry of media endpoints by Id, plus a second map for those that also implement
 * IMediaEndpointFavourites, and forwards those endpoints' change events as its own
 * EventFavouritesChanged. Favourite queries and changes go to the first registered provider whose
 * CanFavourite accepts the datum. The IMediaMetadata overloads first turn metadata into a datum
 * through CreateMediaDatum. One lock guards both maps, and because C# locks are re-entrant,
 * methods can call each other and GetFavourites while holding it.
 */
using System;
using System.Collections.Generic;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace StreamingService
{
    public class MediaEndpointFavouritesManager : IMediaEndpointFavouritesManager
    {
        /// <summary>
        /// Favourites-capable subset of iRegisteredEndpoints under the same Id keys, so an Id here
        /// also appears there.
        /// </summary>
        private readonly IDictionary<string, IMediaEndpointFavourites> iRegisteredFavourites;
        private readonly IDictionary<string, IProxyMediaEndpoint> iRegisteredEndpoints;
        private readonly object lockObject;

        public MediaEndpointFavouritesManager()
        {
            iRegisteredFavourites = new Dictionary<string, IMediaEndpointFavourites>();
            iRegisteredEndpoints = new Dictionary<string, IProxyMediaEndpoint>();
            lockObject = new Object();
        }

        public void Dispose()
        {
            lock (lockObject)
            {
                Do.Assert(iRegisteredFavourites.Count == 0);
                Do.Assert(iRegisteredEndpoints.Count == 0);
            }
        }

        public Boolean IsRegistered(IProxyMediaEndpoint aEndpoint)
        {
            lock (lockObject)
            {
                // Endpoints are keyed by their IProxyMediaEndpointV1 Id, so an endpoint that lacks
                // that interface fails the cast with InvalidCastException.
                return iRegisteredEndpoints.ContainsKey(((IProxyMediaEndpointV1)aEndpoint).Id);
            }
        }

        public void Register(IProxyMediaEndpoint aEndpoint)
        {
            var notify = false;

            lock (lockObject)
            {
                // Dictionary.Add throws on a duplicate Id before anything else changes, so
                // registering the same endpoint twice leaves both maps as they were.
                iRegisteredEndpoints.Add(((IProxyMediaEndpointV1)aEndpoint).Id, aEndpoint);

                if (aEndpoint is IMediaEndpointFavourites)
                {
                    iRegisteredFavourites.Add(((IProxyMediaEndpointV1)aEndpoint).Id, aEndpoint as IMediaEndpointFavourites);
                    (aEndpoint as IMediaEndpointFavourites).EventFavouritesChanged += OnFavouritesChanged;
                    // The event is raised after the lock is released, so subscriber code runs
                    // without holding lockObject. The sender is this manager, while changes
                    // forwarded from an endpoint carry that endpoint as sender.
                    notify = true;
                }
            }

            if (notify)
            {
                OnFavouritesChanged(this, EventArgs.Empty);
            }
        }

        public void UnRegister(IProxyMediaEndpoint aEndpoint)
        {
            var notify = false;

            lock (lockObject)
            {
                // IsRegistered takes the lock already held here, which Monitor allows.
                Do.Assert(IsRegistered(aEndpoint));

                iRegisteredEndpoints.Remove(((IProxyMediaEndpointV1)aEndpoint).Id);

                if (iRegisteredFavourites.ContainsKey(((IProxyMediaEndpointV1)aEndpoint).Id))
                {
                    // Detaching before removal stops later changes from this endpoint reaching the
                    // manager's subscribers.
                    iRegisteredFavourites[((IProxyMediaEndpointV1)aEndpoint).Id].EventFavouritesChanged -= OnFavouritesChanged;
                    iRegisteredFavourites.Remove(((IProxyMediaEndpointV1)aEndpoint).Id);
                    notify = true;
                }
            }

            if (notify)
            {
                OnFavouritesChanged(this, EventArgs.Empty);
            }
        }

        public Boolean CanFavourite(IMediaDatum aMediaDatum)
        {
            lock (lockObject)
            {
                // A null datum gives false without asking any provider.
                return aMediaDatum != null && GetFavourites(aMediaDatum) != null;
            }
        }

        public Boolean IsFavourited(IMediaDatum aMediaDatum)
        {
            lock (lockObject)
            {
                var mef = GetFavourites(aMediaDatum);

                if (mef != null)
                {
                    return mef.IsFavourited(aMediaDatum);
                }
                return false;
            }
        }

        public void SetFavourited(IMediaDatum aMediaDatum, bool aState, Action aCallback)
        {
            lock (lockObject)
            {
                var mef = GetFavourites(aMediaDatum);

                // Callers should check CanFavourite first. ToggleFavourited runs with the lock
                // held, and when aCallback fires is up to the provider.
                Do.Assert(mef != null);

                mef.ToggleFavourited(aMediaDatum, aState, aCallback);
            }
        }

        public Boolean CanFavourite(IMediaMetadata aMediaMetadata)
        {
            return CanFavourite(CreateMediaDatum(aMediaMetadata));
        }

        public Boolean IsFavourited(IMediaMetadata aMediaMetadata)
        {
            return IsFavourited(CreateMediaDatum(aMediaMetadata));
        }

        public void SetFavourited(IMediaMetadata aMediaMetadata, bool aState, Action aCallback)
        {
            SetFavourited(CreateMediaDatum(aMediaMetadata), aState, aCallback);
        }

        public event EventHandler EventFavouritesChanged;

        private IMediaEndpointFavourites GetFavourites(IMediaDatum aMediaDatum)
        {
            lock (lockObject)
            {
                // When several providers accept the same datum, which one is returned depends on
                // Dictionary enumeration order, which is not defined. Null means no provider
                // accepts it.
                foreach (var mef in iRegisteredFavourites.Values)
                {
                    if (mef.CanFavourite(aMediaDatum))
                    {
                        return mef;
                    }
                }

                return null;
            }
        }

        private void OnFavouritesChanged(object aSender, EventArgs aArgs)
        {
            // Copying the delegate first means a subscriber removed between the check and the call
            // cannot leave a null to invoke.
            var handler = EventFavouritesChanged;
            if (handler != null)
            {
                handler(aSender, aArgs);
            }
        }

        internal static IMediaDatum CreateMediaDatum(IMediaMetadata aMediaMetdata)
        {
            // Metadata that is already a datum is returned unchanged. Other metadata is wrapped in
            // a new MediaDatum with an empty string and no tags.
            var datum = aMediaMetdata as IMediaDatum;

            if (datum == null)
            {
                IMediaDatum retVal = new MediaDatum(aMediaMetdata, string.Empty, new ITag[] { });

                return retVal;
            }

            return datum;
        }
    }
}
