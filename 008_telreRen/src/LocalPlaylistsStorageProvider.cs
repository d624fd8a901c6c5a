using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using CyreTro.Os.App;

namespace telreRen
{
    /// <summary>
    /// Playlists kept by an ordered storage provider. Commands run one batch at a time through the
    /// command queue; each one reloads the storage and updates WatchablePlaylists before its task
    /// completes, so callers see their own change without a folder watcher.
    /// </summary>
    public class LocalPlaylistsStorageProvider : IPlaylistsStorageProvider
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly IOrderedStorageProvider<IPlaylist> iStorageProvider;
        private readonly Watchable<IEnumerable<IPlaylist>> iWatchablePlaylists;
        private readonly Watchable<bool> iAvailable;
        private readonly CommandQueue iCommandQueue;
        private readonly CancellationTokenSource iCancellationTokenSource;
        private readonly DisposeHandler iDisposeHandler;
        private readonly object iLock;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aWatchableThread"></param>
        /// <param name="aStorageProvider"></param>
        public LocalPlaylistsStorageProvider(IWatchableThread aWatchableThread, IOrderedStorageProvider<IPlaylist> aStorageProvider)
        {
            iWatchableThread = aWatchableThread;
            iStorageProvider = aStorageProvider;
            iCancellationTokenSource = new CancellationTokenSource();
            iDisposeHandler = new DisposeHandler();
            iLock = new object();

            // Playlists are unavailable when the storage cannot be read.
            IEnumerable<IPlaylist> playlists = new List<IPlaylist>();
            bool available = false;
            try
            {
                playlists = iStorageProvider.Load(iCancellationTokenSource.Token).ToList();
                available = true;
            }
            catch (Exception)
            {
            }

            iWatchablePlaylists = new Watchable<IEnumerable<IPlaylist>>(aWatchableThread, "Playlists", playlists);
            iAvailable = new Watchable<bool>(aWatchableThread, "Available", available);
            iCommandQueue = new CommandQueue(Handle);
            iStorageProvider.Changed += Changed;
        }

        /// <summary>
        /// Watchable playlists
        /// </summary>
        public IWatchable<IEnumerable<IPlaylist>> WatchablePlaylists { get { return iWatchablePlaylists; } }

        /// <summary>
        /// Command queue
        /// </summary>
        public ICommandQueue CommandQueue { get { return iCommandQueue; } }

        /// <summary>
        /// Playlists available
        /// </summary>
        public IWatchable<bool> Available { get { return iAvailable; } }

        private Action Handle(ICommand aCommand)
        {
            return () =>
            {
                var command = aCommand as IDataCommand<IPlaylist>;
                switch (command?.Action)
                {
                    case EDataAction.Create:
                        iStorageProvider.Create(command.Data);
                        break;
                    case EDataAction.Update:
                        // A new UpdateId and time tell open views that the playlist changed.
                        iStorageProvider.Update(new Playlist(command.Data) { UpdateId = Guid.NewGuid().ToString(), LastModified = DateTime.Now });
                        break;
                    case EDataAction.Delete:
                        iStorageProvider.Delete(command.Data);
                        break;
                    default:
                        throw new CommandNotFoundException(aCommand);
                }
                Reload();
            };
        }

        private void Changed(object aSender, EventArgs aArgs)
        {
            try
            {
                Reload();
            }
            catch (Exception)
            {
                // The storage provider has logged it; the playlists stay as they were.
            }
        }

        /// <summary>
        /// Loads and schedules the update under one lock, so updates reach the thread in load order.
        /// </summary>
        private void Reload()
        {
            lock (iLock)
            {
                var playlists = iStorageProvider.Load(iCancellationTokenSource.Token).ToList();
                iWatchableThread.ScheduleWhenNotDisposed(iDisposeHandler, () => iWatchablePlaylists.Update(playlists));
            }
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            iStorageProvider.Changed -= Changed;
            iDisposeHandler.Dispose();
            iCancellationTokenSource.Cancel();
            iCommandQueue.Dispose();
            iWatchablePlaylists.Dispose();
            iAvailable.Dispose();
        }
    }
}
