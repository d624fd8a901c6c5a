using System;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A media endpoint whose service keeps favourites: which items it can favourite, which are
    /// favourited, and changing one (aCallback runs on the watchable thread once it is done).
    /// EventFavouritesChanged is raised when the service's favourites change.
    /// </summary>
    public interface IMediaEndpointFavourites
    {
        event EventHandler EventFavouritesChanged;
        bool CanFavourite(IMediaDatum aDatum);
        bool IsFavourited(IMediaDatum aDatum);
        void ToggleFavourited(IMediaDatum aDatum, bool aState, Action aCallback);
    }

    /// <summary>
    /// A media endpoint known by its id.
    /// </summary>
    public interface IProxyMediaEndpointV1
    {
        string Id { get; }
    }
}
