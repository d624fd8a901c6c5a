/*
 * Builds a KazooInfo whose artist biographies come from a LastFmDataSource and related images from
 * an EchoNestDataSource, and adds a watcher helper for query results.
 */
using System;

using Peldevio.Kazoo.Info;
using Peldevio.Kazoo.Info.EchoNest;
using Peldevio.Kazoo.Info.LastFm;
using ohLog;
using CyreTro.Os.App;

using KazooInfoOptions = Peldevio.Kazoo.Info.KazooInfoOptions;

namespace Kazoo.Core
{
  public static class KazooInfoFactory
  {
    public static KazooInfo GetInstance(IWatchableThread aThread, ILog aLog, string aLang)
    {
      var echoNest = new EchoNestDataSource(aThread, aLog, "YOUR_ECHONEST_API_KEY");
      // This throws ArgumentException for an empty or malformed tag. Only the primary subtag, e.g.
      // "en" from "en-GB", reaches the biography source.
      var language = new Language(aLang);
      var lastFm = new LastFmDataSource(aThread, aLog, "YOUR_LASTFM_API_KEY", language.PrimaryCode);
      return new KazooInfo(new KazooInfoOptions {ArtistBiographySource = lastFm, RelatedImagesSource = echoNest});
    }

    public static IDisposable CreateWatcher<T>(this IWatchable<IQueryResult<T>> aWatchable, Action<T> aCallback)
    {
      return aWatchable.CreateWatcher(result =>
      {
        // The callback gets the result on Success and default(T) on Error; any other state is
        // ignored.
        switch (result.State)
        {
          case EQueryState.Success:
            aCallback(result.Result);
            break;
          case EQueryState.Error:
            aCallback(default(T));
            break;
        }
      });
    }
  }
}
