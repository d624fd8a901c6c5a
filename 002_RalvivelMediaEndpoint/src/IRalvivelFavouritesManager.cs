/*
 * Declares how to test whether a media item can be or is favourited, set its favourite state
 * asynchronously, and observe the favourite tag sets as they change.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;

using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;

namespace Ralvivel.MediaEndpoint
{
    public interface IRalvivelFavouritesManager
    {
        IObservable<IEnumerable<ITag>> WhenFavouritesChange { get; } 
        bool CanFavourite(IMediaDatum datum);
        bool IsFavourited(IMediaDatum datum);
        Task ToggleFavourited(IMediaDatum datum, bool shouldFavourite);
    }
}
