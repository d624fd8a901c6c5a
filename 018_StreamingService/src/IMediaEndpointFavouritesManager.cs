/*
 * Tracks favourites across registered proxy media endpoints. Endpoints are registered and
 * unregistered. Queries and changes accept either a media datum or media metadata. SetFavourited
 * reports completion through a callback, and an event signals when favourites change.
 */
using System;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace StreamingService
{
    public interface IMediaEndpointFavouritesManager
    {
        bool IsRegistered(IProxyMediaEndpoint aEndpoint);

        void Register(IProxyMediaEndpoint aEndpoint);

        void UnRegister(IProxyMediaEndpoint aEndpoint);

        bool CanFavourite(IMediaDatum aMediaDatum);

        bool IsFavourited(IMediaDatum aMediaDatum);

        void SetFavourited(IMediaDatum aMediaDatum, bool aState, Action aCallback);

        bool CanFavourite(IMediaMetadata aMediaMetadata);

        bool IsFavourited(IMediaMetadata aMediaMetadata);

        void SetFavourited(IMediaMetadata aMediaMetadata, bool aState, Action aCallback);

        event EventHandler EventFavouritesChanged;
    }
}
