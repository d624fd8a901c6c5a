/*
 * Bundles the album, artist and track strings of a favourites summary. It keeps the given
 * sequences themselves, so later changes to them show through.
 */
using System.Collections.Generic;

namespace CyreTro.Qobuz
{
    class FavouritesSummary : IFavouritesSummary
    {
        public FavouritesSummary(IEnumerable<string> albums, IEnumerable<string> artists,
            IEnumerable<string> tracks)
        {
            Albums = albums;
            Artists = artists;
            Tracks = tracks;
        }

        public IEnumerable<string> Albums { get; }
        public IEnumerable<string> Artists { get; }
        public IEnumerable<string> Tracks { get; }
    }
}
