/*
 * Mirrors a room's channel, metadata, metatext and details into local fields while the room's
 * Active value is true, and reports each change through a matching caller-supplied callback. The
 * constructor watches Active. When it turns true, four watchers start storing each new value and
 * calling its callback; when it turns false, the values are cleared and those watchers released.
 * The properties return the latest values, or null while inactive. Dispose releases the value
 * watchers and then the Active watcher.
 */
using System;

using CyreTro.Os.App;

namespace Kazoo.Core
{
   public class RoomInfo : IRoomInfo
   {
      readonly Action iChannelChanged;
      readonly Action iMetadataChanged;
      readonly Action iMetatextChanged;
      readonly Action iDetailsChanged;
      readonly IDisposable iWatcherInfoActive;
      IDisposable iWatcherInfoChannel;
      IInfoChannel iChannel;
      IDisposable iWatcherInfoMetadata;
      IInfoMetadata iMetadata;
      IDisposable iWatcherInfoMetatext;
      IInfoMetatext iMetatext;
      IDisposable iWatcherInfoDetails;
      IInfoDetails iDetails;

      public RoomInfo(IStandardRoomInfo aInfo, Action aChannelChanged, Action aMetadataChanged, Action aMetatextChanged, Action aDetailsChanged)
      {
         iChannelChanged = aChannelChanged;
         iMetadataChanged = aMetadataChanged;
         iMetatextChanged = aMetatextChanged;
         iDetailsChanged = aDetailsChanged;
         // The Active watcher lives as long as this object; the four value watchers exist only
         // between Active becoming true and its next false.
         iWatcherInfoActive = aInfo.Active.CreateWatcher(active =>
         {
            if (active)
            {
               iWatcherInfoChannel = aInfo.Channel.CreateWatcher(channel =>
               {
                  iChannel = channel;
                  iChannelChanged();
               });

               iWatcherInfoMetadata = aInfo.Metadata.CreateWatcher(metadata =>
               {
                  iMetadata = metadata;
                  iMetadataChanged();
               });

               iWatcherInfoMetatext = aInfo.Metatext.CreateWatcher(metatext =>
               {
                  iMetatext = metatext;
                  iMetatextChanged();
               });

               iWatcherInfoDetails = aInfo.Details.CreateWatcher(details =>
               {
                  iDetails = details;
                  iDetailsChanged();
               });
            }
            else
            {
               DisposeExistingInfoWatchers();
            }
         });
      }

      /// <summary>
      /// Inner watchers go first, each raising its callback with a null value; releasing the Active
      /// watcher afterwards stops any later activation from recreating them.
      /// </summary>
      public void Dispose()
      {
         DisposeExistingInfoWatchers();
         iWatcherInfoActive.Dispose();
      }

      public IInfoChannel Channel { get { return iChannel; } }
      public IInfoMetadata Metadata { get { return iMetadata; } }
      public IInfoMetatext Metatext { get { return iMetatext; } }
      public IInfoDetails Details { get { return iDetails; } }

      /// <summary>
      /// Each value is nulled and its callback raised before its watcher is disposed, so listeners
      /// see the cleared state even when that watcher was never created. The callbacks fire on
      /// every call, whether or not the values were already null.
      /// </summary>
      void DisposeExistingInfoWatchers()
      {
         iChannel = null;
         iChannelChanged();
         if (iWatcherInfoChannel != null)
         {
            iWatcherInfoChannel.Dispose();
            iWatcherInfoChannel = null;
         }

         iMetadata = null;
         iMetadataChanged();
         if (iWatcherInfoMetadata != null)
         {
            iWatcherInfoMetadata.Dispose();
            iWatcherInfoMetadata = null;
         }

         iMetatext = null;
         iMetatextChanged();
         if (iWatcherInfoMetatext != null)
         {
            iWatcherInfoMetatext.Dispose();
            iWatcherInfoMetatext = null;
         }

         iDetails = null;
         iDetailsChanged();
         if (iWatcherInfoDetails != null)
         {
            iWatcherInfoDetails.Dispose();
            iWatcherInfoDetails = null;
         }
      }
   }



   public class RoomStatus
   {
      IStandardRoom iRoom = null;

      public RoomStatus(string aDesiredRoom)
      {
         DesiredRoom = aDesiredRoom;
         iRoom = null;
      }

      public IStandardRoom Room
      {
         get { return iRoom; }
         // Setting a non-null room copies its Name into DesiredRoom; setting null leaves
         // DesiredRoom unchanged, so the last chosen room name is kept.
         set
         {
            iRoom = value;
            if (value != null)
            {
               DesiredRoom = value.Name;
            }
         }
      }
      public int Listeners { get; set; }
      public string DesiredRoom { get; set; }
      public bool IsStandby { get; set; }
   }
}
