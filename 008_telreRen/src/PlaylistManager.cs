/*
 * Gives callers one place to read, create and edit playlists stored as files. Each edit builds a
 * new Playlist snapshot, with the same Id and changed tracks or metadata, and sends it as a single
 * command through the storage provider's command queue. SendCommand then reports the outcome on
 * the watchable thread, passing the stored copy taken from WatchablePlaylists to the callback. The
 * file store, the local storage provider and the media endpoint are built in the constructor and
 * released together in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ohLog;

using CyreTro.Os.App;
using CyreTro.Xen;

namespace telreRen
{
    /// <summary>
    /// Class to manage playlists
    /// </summary>
    public class PlaylistManager : IPlaylistManager
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly ILog iLog;
        private readonly IPlaylistsStorageProvider iPlaylistsStorageProvider;
        private readonly IOrderedStorageProvider<IPlaylist> iOrderedStorageProvider;
        private readonly PlaylistsMediaEndpoint iMediaEndpoint;
        private readonly ITagManager iTagManager;
        private bool iDisposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aWatchableThread"></param>
        /// <param name="aTagManager"></param>
        /// <param name="aFolderWatcherManager"></param>
        /// <param name="aFileSystem"></param>
        /// <param name="aFolder"></param>
        /// <param name="aLog"></param>
        public PlaylistManager(
            IWatchableThread aWatchableThread,
            ITagManager aTagManager,
            IFolderWatcherManager aFolderWatcherManager,
            IFileSystem aFileSystem,
            string aFolder,
            ILog aLog)
        {
            this.iWatchableThread = aWatchableThread;
            this.iTagManager = aTagManager;
            this.iLog = aLog;

            // Playlists are stored as .dpl2 files in aFolder, serialized as JSON through Playlist;
            // p => new Playlist(p) is the factory Load uses to copy a playlist whose Id clashes
            // with another file's.
            iOrderedStorageProvider = new OrderedFileStorageProvider<IPlaylist>(aFileSystem,
                                                                          aFolder,
                                                                          iLog,
                                                                          aFolderWatcherManager,
                                                                          new JsonSerializer<IPlaylist, Playlist>(aTagManager),
                                                                          kPlaylistsFileExtension,
                                                                          p => new Playlist(p)
                                                                          );

            // The endpoint reads playlists through the storage provider, which in turn sits on the
            // file store; Dispose releases them in the reverse of this order.
            iPlaylistsStorageProvider = new LocalPlaylistsStorageProvider(aWatchableThread, iOrderedStorageProvider);
            iMediaEndpoint = new PlaylistsMediaEndpoint(aWatchableThread, aTagManager, iPlaylistsStorageProvider);
        }

        /// <summary>
        /// Uses an ordered store passed in by the caller in place of building the file-based one.
        /// </summary>
        internal PlaylistManager(
            IWatchableThread aWatchableThread,
            ITagManager aTagManager,
            IOrderedStorageProvider<IPlaylist> aOrderedStorageProvider,
            string aFolder,
            ILog aLog)
        {
            this.iWatchableThread = aWatchableThread;
            this.iTagManager = aTagManager;
            this.iLog = aLog;

            iOrderedStorageProvider = aOrderedStorageProvider;

            iPlaylistsStorageProvider = new LocalPlaylistsStorageProvider(aWatchableThread, iOrderedStorageProvider);
            iMediaEndpoint = new PlaylistsMediaEndpoint(aWatchableThread, aTagManager, iPlaylistsStorageProvider);
        }
        
        /// <summary>
        /// Media endpoint
        /// </summary>
        public IProxyMediaEndpoint MediaEndpoint { get { return iMediaEndpoint; } }

        /// <summary>
        /// Watchable playlists
        /// </summary>
        public IWatchable<IEnumerable<IPlaylist>> WatchablePlaylists { get { return iPlaylistsStorageProvider.WatchablePlaylists; } }

        /// <summary>
        /// Playlists available
        /// </summary>
        public IWatchable<bool> Available { get { return iPlaylistsStorageProvider.Available; } }

        /// <summary>
        /// Gets a playlist
        /// </summary>
        /// <param name="aMediaDatum"></param>
        /// <returns></returns>
        public IPlaylist GetPlaylist(IMediaDatum aMediaDatum)
        {
            return iMediaEndpoint.GetPlaylist(aMediaDatum);
        }

        /// <summary>
        /// Create a playlist
        /// </summary>
        /// <param name="aTracks"></param>
        /// <param name="aTitle"></param>
        /// <param name="aCallback"></param>
        /// <param name="aError"></param>
        public void CreatePlaylist(IEnumerable<IMediaMetadata> aTracks, string aTitle, Action<IPlaylist> aCallback, Action<Exception> aError)
        {
            // The endpoint only builds the playlist object, at position 0; nothing is stored until
            // the create command runs.
            var playlist = iMediaEndpoint.CreatePlaylist(aTracks, aTitle, 0);
            // The callback gets the instance now held in WatchablePlaylists, not the local object;
            // Single throws unless exactly one playlist has that Id.
            SendCommand(new CommandCreate<IPlaylist>(playlist), () =>
                aCallback(iPlaylistsStorageProvider.WatchablePlaylists.Value.Single(p => p.Id == playlist.Id)), aError);
        }

        /// <summary>
        /// Update a playlist
        /// </summary>
        /// <param name="aPlaylist"></param>
        /// <param name="aCallback"></param>
        /// <param name="aError"></param>
        public void UpdatePlaylist(IPlaylist aPlaylist, Action<IPlaylist> aCallback, Action<Exception> aError)
        {
            SendCommand(new CommandUpdate<IPlaylist>(aPlaylist), ()=> 
                aCallback(iPlaylistsStorageProvider.WatchablePlaylists.Value.Single(p => p.Id == aPlaylist.Id)), aError);
        }

        /// <summary>
        /// Delete a playlist
        /// </summary>
        /// <param name="aPlaylist"></param>
        /// <param name="aCallback"></param>
        /// <param name="aError"></param>
        public void DeletePlaylist(IPlaylist aPlaylist, Action aCallback, Action<Exception> aError)
        {
            SendCommand(new CommandDelete<IPlaylist>(aPlaylist), aCallback, aError);
        }

        /// <summary>
        /// Append tracks to a playlist
        /// </summary>
        /// <param name="aPlaylist"></param>
        /// <param name="aTracks"></param>
        /// <param name="aCallback"></param>
        /// <param name="aError"></param>
        public void AppendTracks(IPlaylist aPlaylist, IEnumerable<IMediaMetadata> aTracks, Action<IPlaylist> aCallback, Action<Exception> aError)
        {
            // New tracks take the positions after the existing ones: with 3 tracks, appending 2
            // gives them positions 3 and 4.
            var tracks = new List<ITrack>(aPlaylist.Tracks);
            foreach (var metadata in aTracks)
            {
                tracks.Add(iMediaEndpoint.CreateTrack(aPlaylist, metadata, (uint)tracks.Count()));
            }
            // The metadata is rebuilt tag by tag, with the track-count tag replaced by the new
            // count as text, such as "5" after that append; every other tag is carried over
            // unchanged.
            var datum = new MediaDatum(aPlaylist.MediaDatum.Id, aPlaylist.MediaDatum.Type.ToArray());
            foreach (var kvp in aPlaylist.MediaDatum)
            {
                var value = kvp.Value;
                if (kvp.Key == iTagManager.Audio.Tracks)
                {
                    value = new MediaValue(tracks.Count.ToString(), false);
                }
                datum.Add(kvp.Key, value);
            }
            // The update is a copy of aPlaylist with the same Id, so it overwrites that playlist's
            // file.
            SendCommand(new CommandUpdate<IPlaylist>(new Playlist(aPlaylist) { Tracks = tracks, MediaDatum = datum }),
                () => aCallback(iPlaylistsStorageProvider.WatchablePlaylists.Value.Single(p => p.Id == aPlaylist.Id)), aError);
        }

        /// <summary>
        /// Delete tracks in a playlist
        /// </summary>
        /// <param name="aPlaylist"></param>
        /// <param name="aTracks"></param>
        /// <param name="aCallback"></param>
        /// <param name="aError"></param>
        public void DeleteTracks(IPlaylist aPlaylist, IEnumerable<ITrack> aTracks, Action<IPlaylist> aCallback, Action<Exception> aError)
        {
            // Except removes the given tracks by their equality and also drops repeated entries
            // from what remains; the result is lazy and is enumerated once for the count and again
            // for renumbering.
            var tracks = aPlaylist.Tracks.Except(aTracks);
            var datum = new MediaDatum(aPlaylist.MediaDatum.Id, aPlaylist.MediaDatum.Type.ToArray());
            foreach (var kvp in aPlaylist.MediaDatum)
            {
                var value = kvp.Value;
                if (kvp.Key == iTagManager.Audio.Tracks)
                {
                    value = new MediaValue(tracks.Count().ToString(), false);
                }
                datum.Add(kvp.Key, value);
            }
            // The remaining tracks are renumbered from 0 with no gaps; for example, deleting the
            // second of four tracks leaves positions 0, 1 and 2.
            var tracksArray = tracks.Select((t, i) => { return new Track(t) { Position = (uint)i }; }).ToArray();
            SendCommand(new CommandUpdate<IPlaylist>(new Playlist(aPlaylist) { Tracks = tracksArray, MediaDatum = datum }),
                () => aCallback(iPlaylistsStorageProvider.WatchablePlaylists.Value.Single(p => p.Id == aPlaylist.Id)), aError);
        }

        /// <summary>
        /// Move tracks in a playlist
        /// </summary>
        /// <param name="aPlaylist"></param>
        /// <param name="aTracks"></param>
        /// <param name="aInsertAfter"></param>
        /// <param name="aCallback"></param>
        /// <param name="aError"></param>
        public void MoveTracks(IPlaylist aPlaylist, IEnumerable<ITrack> aTracks, ITrack aInsertAfter, Action<IPlaylist> aCallback, Action<Exception> aError)
        {
            var tracks = new List<ITrack>(aPlaylist.Tracks);
            // -1 means inserting at the front; IndexOf also gives -1 when aInsertAfter is not in
            // the list, so the tracks then go to the front.
            int inserAfterPosition = -1;
            if (aInsertAfter != null)
            {
                inserAfterPosition = tracks.IndexOf(aInsertAfter);
            }

            foreach (ITrack track in aTracks)
            {
                int currentPosition = tracks.IndexOf(track);
                tracks.Remove(track);
                // Removing a track that sat at or before the insert point moves that point down by
                // one.
                if (currentPosition <= inserAfterPosition)
                {
                    --inserAfterPosition;
                }
                // Each moved track goes right after the one moved before it, so the moved tracks
                // keep the order of aTracks. For example, moving A after C in [A,B,C,D]: the
                // insert point is 2, removing A gives [B,C,D] and point 1, and inserting A at 2
                // gives [B,C,A,D].
                tracks.Insert(inserAfterPosition + 1, track);
                ++inserAfterPosition;
            }

            // Positions are reset to list order; the metadata is not rebuilt, because the track
            // count does not change.
            var tracksArray = tracks.Select((t, i) => { return new Track(t) { Position = (uint)i }; }).ToArray();
            var playlist = new Playlist(aPlaylist) { Tracks = tracksArray };
            SendCommand(new CommandUpdate<IPlaylist>(playlist),
                () => aCallback(iPlaylistsStorageProvider.WatchablePlaylists.Value.Single(p => p.Id == aPlaylist.Id)), aError);
        }

        private void SendCommand(ICommand aCommand, Action aCallback, Action<Exception> aError)
        {
            // Each call sends a batch of one command, so Single picks its only task, and commands
            // from separate calls run one after another in the queue.
            iPlaylistsStorageProvider.CommandQueue.Send(
                new List<ICommand> { aCommand }
                ).Single().ContinueWith((t) =>
                {
                    // The outcome is handed to the watchable thread and dropped if the manager has
                    // been disposed by the time it runs.
                    iWatchableThread.Schedule(() =>
                    {
                        if (!iDisposed)
                        {
                            if (t.IsFaulted)
                            {
                                iLog.Write($"Error handling command: {aCommand}", t.Exception.GetBaseException());
                                // Marking the exceptions handled observes the fault, so it is
                                // reported only through aError.
                                t.Exception.Handle((e) => true);
                                aError(t.Exception.GetBaseException());
                            }
                            else
                            {
                                // A canceled task is not faulted, so it also reaches aCallback.
                                aCallback();
                            }
                        }
                    }
                    );

                });
        }
        
        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            // The flag and the disposals run on the watchable thread, the same thread on which
            // SendCommand's scheduled work checks iDisposed.
            iWatchableThread.Execute(() =>
            {
                Do.Assert(!iDisposed);
                iDisposed = true;

                iMediaEndpoint.Dispose();
                iPlaylistsStorageProvider.Dispose();
                iOrderedStorageProvider.Dispose();
            }
            );
        }

        private static string kPlaylistsFileExtension = ".dpl2";
    }
}
