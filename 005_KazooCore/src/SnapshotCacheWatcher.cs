/*
 * Forwards item-cached notifications from a view model's current snapshot to a callback taking the
 * index and item. The constructor subscribes to the view model's property changes and hooks the
 * present snapshot. Each "Snapshot" change moves the ItemCached subscription from the old snapshot
 * to the new one. A dispose guard stops rehooking once Dispose has run, and Dispose drops both
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using CyreTro.Os.App;

namespace Kazoo.Core
{
   public class SnapshotCacheWatcher : IDisposable
   {
      readonly IWatchableThread iThread;
      readonly DisposeHandler iDisposeHandler;
      readonly Kazoo.Core.ViewModels.Types.ISnapshotViewModel<IMediaDatum> iViewModel;
      IVirtualSnapshot<IMediaDatum> iSnapshot;
      Action<uint, IMediaDatum> iLoaded;

      public SnapshotCacheWatcher(IWatchableThread aThread, Kazoo.Core.ViewModels.Types.ISnapshotViewModel<IMediaDatum> aViewModel, Action<uint, IMediaDatum> aLoaded)
      {
         iThread = aThread;
         iViewModel = aViewModel;
         iLoaded = aLoaded;
         iDisposeHandler = new DisposeHandler();
         iViewModel.PropertyChanged += WatchSnapshotProperty;
         HookUpSnapshot();
      }

      public void Dispose()
      {
         iDisposeHandler.Dispose();
         iViewModel.PropertyChanged -= WatchSnapshotProperty;
         if (iSnapshot != null)
         {
            iSnapshot.ItemCached -= ItemCached;
            iSnapshot = null;
         }
      }

      void HookUpSnapshot()
      {
         iDisposeHandler.WhenNotDisposed(() =>
         {
            // A null snapshot on the view model leaves the earlier subscription in place, so
            // iSnapshot can still hold the previous snapshot.
            if (iViewModel.Snapshot != null)
            {
               if (iSnapshot != null)
               {
                  iSnapshot.ItemCached -= ItemCached;
               }

               iSnapshot = iViewModel.Snapshot;

               if (iSnapshot != null)
               {
                  iSnapshot.ItemCached += ItemCached;
               }
            }
         });
      }

      void WatchSnapshotProperty(object sender, PropertyChangedEventArgs e)
      {
         if (e.PropertyName == "Snapshot")
         {
            HookUpSnapshot();
         }
      }

      void ItemCached(object sender, uint index)
      {
         // do not use the snapshot from the arg, as this code may happen after a *new* snapshot has become active
         if (iViewModel.Snapshot == iSnapshot)
         {
            // Reached only for events from the current snapshot; the item is read from it at the
            // cached index and passed to the callback.
            var item = ((IList<IMediaDatum>)iViewModel.Snapshot).ElementAt(index);
            Do.Assert(item != null);
            iLoaded(index, item);
         }
      }
   }
}
