/*
 * Lists favourite albums, artists and tracks, each as a plain sequence of strings.
 */
using System.Collections.Generic;

namespace CyreTro.Qobuz
{
    public interface IFavouritesSummary
    {
        IEnumerable<string> Albums  { get; }
        IEnumerable<string> Artists { get; }
        IEnumerable<string> Tracks  { get; }
    }   
}
