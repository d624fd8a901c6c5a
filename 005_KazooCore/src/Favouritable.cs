/*
 * Tracks one media item's favourite state on a favourites endpoint. It subscribes to the
 * endpoint's change event on construction and must be disposed to unsubscribe. IsFavourited asks
 * the endpoint on every read. EventChanged is raised for any endpoint-wide change and again when a
 * SetFavourited request calls back.
 */
using System;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace Kazoo.Core
{
    public class Favouritable : IFavouritable, IDisposable
    {
        private readonly IMediaEndpointFavourites iMediaEndpointFavourites;
        private readonly IMediaDatum iMediaDatum;

        public Favouritable(IMediaEndpointFavourites aMediaEndpointFavourites, IMediaDatum aValue)
        {
            iMediaEndpointFavourites = aMediaEndpointFavourites;
            iMediaDatum = aValue;

            iMediaEndpointFavourites.EventFavouritesChanged += this.OnFavouritesChanged;
        }

        public void Dispose()
        {
            iMediaEndpointFavourites.EventFavouritesChanged -= this.OnFavouritesChanged;
        }

        public event EventHandler EventChanged;

        // set
        public void SetFavourited(bool aState)
        {
            // When the endpoint invokes the completion callback, EventChanged is raised with this
            // object as sender.
            iMediaEndpointFavourites.ToggleFavourited(iMediaDatum, aState,
                () =>
                {
                    OnFavouritesChanged(this, EventArgs.Empty);
                }
            );
        }

        // get
        public bool IsFavourited { get { return iMediaEndpointFavourites.IsFavourited(iMediaDatum); } }


        private void OnFavouritesChanged(object sender, EventArgs e)
        {
            if (EventChanged != null)
            {
                EventChanged.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
