/*
 * Publishes the volume controllers for a room's zone as a watchable ordered list, together with a
 * watchable master controller. Without listeners, the list holds only the room's own controller
 * and the master is that same controller. While the sender has listeners, a sender controller is
 * inserted at index 0 and becomes the master, and each listener room gets its own controller. The
 * provider registers itself as an ordered watcher on the sender's listeners, so its Ordered
 * callbacks keep those listener controllers in step. Dispose asserts that it runs on the watchable
 * thread.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace CyreTro.Os.App
{
    public class ZoneVolumeControllerProvider : IZoneVolumeControllerProvider, IOrderedWatcher<IStandardRoom>
    {
        const string kMasterKey = "master-volume-controller";
        readonly IStandardRoom room;

        readonly Watchable<IVolumeController> watchableMasterVolumeController;
        readonly WatchableOrdered<IVolumeController> watchableVolumeControllers;
        readonly IWatchableThread thread;

        IDisposable senderWatcher;
        IDisposable hasListenersWatcher;

        IVolumeController roomVolumeController;
        IVolumeController masterVolumeController;
        IZoneSender sender;
        /// <summary>
        /// This is true while this instance is registered on sender.Listeners; checking it keeps
        /// RemoveWatcher paired with each AddWatcher.
        /// </summary>
        bool isWatchingListeners;
        /// <summary>
        /// Listener controllers are keyed by room Id; VolumeControllerForRoom and the move and
        /// remove callbacks look controllers up here.
        /// </summary>
        Dictionary<string, IVolumeController> listenerVolumeControllers;

        public ZoneVolumeControllerProvider(IWatchableThread thread, IStandardRoom room)
        {
            this.thread = thread;
            this.room = room;

            isWatchingListeners = false;
            listenerVolumeControllers = new Dictionary<string, IVolumeController>();
            
            watchableVolumeControllers = new WatchableOrdered<IVolumeController>(thread);

            roomVolumeController = this.room.CreateVolumeController();
            watchableMasterVolumeController = new Watchable<IVolumeController>(
                thread, 
                kMasterKey, 
                roomVolumeController);

            // The room controller is added on the watchable thread before the sender is watched, so
            // a master put at 0 leaves it at 1 and listeners follow from 2.
            thread.Execute(() => watchableVolumeControllers.Add(roomVolumeController, 0));

            // When the sender changes, the old sender's listener watch is removed before
            // switching, because RemoveWatcher must be called on the sender that was watched; its
            // listener controllers and master go with it.
            senderWatcher = this.room.ZoneSender.CreateWatcher(sender =>
                {
                    if (isWatchingListeners)
                    {
                        this.sender.Listeners.RemoveWatcher(this);
                        isWatchingListeners = false;
                        UpdateWhenNoListeners();
                    }

                    // Set before WatchSender because UpdateWhenHasListeners reads this field, not
                    // the lambda's captured parameter.
                    this.sender = sender;
                    hasListenersWatcher?.Dispose();
                    hasListenersWatcher = null;
                    
                    WatchSender(sender);
                });
        }

        public IWatchable<IVolumeController> MasterVolumeController
        {
            get
            {
                return watchableMasterVolumeController;
            }
        }

        public IWatchableOrdered<IVolumeController> VolumeControllers
        {
            get
            {
                return watchableVolumeControllers;
            }
        }

        public IVolumeController VolumeControllerForRoom(string roomId)
        {
            // Listener rooms are checked first, then the room's own controller by Id; the sender's
            // master controller is never returned, and an unknown id gives null.
            if (listenerVolumeControllers.ContainsKey(roomId))
                return listenerVolumeControllers[roomId];
            if (roomVolumeController != null && roomVolumeController.Id == roomId)
                return roomVolumeController;
            return null;
        }

        void WatchSender(IZoneSender sender)
        {
            hasListenersWatcher = sender.HasListeners.CreateWatcher(hasListeners =>
                {
                    // Drops any current listeners watch before deciding, so a repeated report
                    // never registers this watcher twice.
                    if (isWatchingListeners)
                    {
                        sender.Listeners.RemoveWatcher(this);
                        isWatchingListeners = false;
                    }

                    if (hasListeners) 
                    {
                        // The master is created and placed at index 0 before AddWatcher, so the
                        // listener controllers added through OrderedAdd land after both the master
                        // and the room controller.
                        UpdateWhenHasListeners();
                        sender.Listeners.AddWatcher(this);
                        isWatchingListeners = true;
                    }
                    else
                        UpdateWhenNoListeners();
                });
        }

        /// <summary>
        /// Disposes the listener controllers and any sender master, then points the master
        /// watchable back at the room's own controller.
        /// </summary>
        void UpdateWhenNoListeners()
        {
            ClearListenerVolumeControllers();

            if (masterVolumeController != null)
            {
                watchableVolumeControllers.Remove(masterVolumeController);
                masterVolumeController.Dispose();
                masterVolumeController = null;
            }

            watchableMasterVolumeController.Update(roomVolumeController);
        }

        void UpdateWhenHasListeners()
        {
            masterVolumeController = sender.CreateVolumeController();
            watchableVolumeControllers.Add(masterVolumeController, 0);

            watchableMasterVolumeController.Update(masterVolumeController);
        }

        void ClearListenerVolumeControllers()
        {
            if (listenerVolumeControllers.Count > 0)
            {
                // Each controller is removed from the published list before it is disposed, so the
                // list holds no disposed entry.
                foreach (var volumeController in listenerVolumeControllers.Select(v => v.Value))
                {
                    watchableVolumeControllers.Remove(volumeController);
                    volumeController?.Dispose();
                }
                listenerVolumeControllers.Clear();
            }
        }

        public void OrderedInitialised()
        {
            // ignore this
        }

        public void OrderedOpen()
        {
            //ignore this
        }

        public void OrderedAdd(IStandardRoom newRoom, uint index)
        {
            var id = newRoom.Id;
            var volumeController = newRoom.CreateVolumeController();

            listenerVolumeControllers.Add(id, volumeController);
            // The offset of 2 skips the master at 0 and the room controller at 1, e.g. the first
            // listener (index 0) goes to position 2. Dictionary.Add throws if the room Id is
            // already present.
            watchableVolumeControllers.Add(volumeController, index + 2);
        }

        public void OrderedMove(IStandardRoom roomToMove, uint oldIndex, uint newIndex)
        {
            // only newIndex is relevant to us
            var volumeController = listenerVolumeControllers[roomToMove.Id];

            // The indexer already throws KeyNotFoundException for an unknown room; this check only
            // skips a null controller stored for a known room.
            if (volumeController != null)
                watchableVolumeControllers.Move(volumeController, newIndex + 2);
        }

        public void OrderedRemove(IStandardRoom roomToRemove, uint index)
        {
            // An unknown room Id throws KeyNotFoundException here, before the list or the map is
            // changed.
            var volumeController = listenerVolumeControllers[roomToRemove.Id];

            watchableVolumeControllers.Remove(volumeController);
            volumeController.Dispose();

            listenerVolumeControllers.Remove(roomToRemove.Id);
        }

        public void OrderedClose()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Must run on the watchable thread.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                thread.Assert();

                // Teardown goes in this order: listener watch, hasListeners watch, listener
                // controllers, master, room controller, sender watch, and then the list itself.
                if (isWatchingListeners)
                {
                    sender.Listeners.RemoveWatcher(this);
                    isWatchingListeners = false;
                }

                hasListenersWatcher?.Dispose();
                hasListenersWatcher = null;

                ClearListenerVolumeControllers();

                if (masterVolumeController != null)
                {
                    watchableVolumeControllers.Remove(masterVolumeController);
                    masterVolumeController.Dispose();
                }     

                // The room controller leaves the list before it is disposed, as the master and
                // listener controllers did above.
                watchableVolumeControllers.Remove(roomVolumeController);

                roomVolumeController.Dispose();
                senderWatcher.Dispose();

                watchableVolumeControllers.Dispose();
            }
        }

    }
}
