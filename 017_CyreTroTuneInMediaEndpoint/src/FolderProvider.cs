/*
 * Keeps the user's preset folders in a watchable that starts empty and is replaced each time
 * Update's read completes. AddTo adds a preset on the service and then calls Update, so watchers
 * see the new contents. Service calls and their continuations run on the default scheduler; only
 * the write to the watchable is scheduled on the watchable thread. Every call uses the same
 * cancellation source, so Dispose stops any pending work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.TuneIn.MediaEndpoint
{
    /// <summary>
    /// Keeps the user's preset folders as last read from the service; adding an item to a folder
    /// reads them again.
    /// </summary>
    internal class FolderProvider : IFolderProvider, IDisposable
    {
        private readonly IWatchableThread iThread;
        private readonly TuneInClient iClient;
        private readonly CancellationTokenSource iCancellationTokenSource;
        /// <summary>
        /// Watchers see an empty array until the first read completes.
        /// </summary>
        private readonly Watchable<IEnumerable<IFolder>> iFolders;

        public FolderProvider(IWatchableThread aThread, ITagManager aTagManager, TuneInClient aClient)
        {
            iThread = aThread;
            iClient = aClient;
            iCancellationTokenSource = new CancellationTokenSource();
            iFolders = new Watchable<IEnumerable<IFolder>>(aThread, "TuneInFolders", new IFolder[0]);
        }

        public IWatchable<IEnumerable<IFolder>> WatchableFolders => iFolders;

        public void Update()
        {
            var token = iCancellationTokenSource.Token;
            // The folder snapshot is read in chunks of 50, and then the whole list is written on
            // the watchable thread. Each step runs only if the one before ran to completion, so a
            // failed or cancelled read leaves the folders unchanged.
            iClient.UserFolders(token)
                .ContinueWith(t => t.Result.ReadChunked(50, token), token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default)
                .Unwrap()
                .ContinueWith(t => iThread.Schedule(() =>
                {
                    // Dispose cancels this token before it disposes iFolders, so a write queued
                    // late is skipped rather than sent to a disposed watchable.
                    if (!token.IsCancellationRequested)
                    {
                        iFolders.Update(t.Result.ToList());
                    }
                }), token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        /// <summary>
        /// The item's id is the "id" in its datum's query.
        /// </summary>
        public void AddTo(string aFolderId, IMediaDatum aDatum)
        {
            // Uri.Query keeps its leading '?', which is trimmed before parsing. For example,
            // "?id=s123" becomes "id=s123", and that gives "s123".
            var id = Lri.ParseQuery(new Uri(aDatum.Id).Query.TrimStart('?'))["id"];
            // The folders are re-read only after the preset was added.
            iClient.AddUserPreset(aFolderId, id, iCancellationTokenSource.Token)
                .ContinueWith(t => Update(), iCancellationTokenSource.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        public void Dispose()
        {
            // The token is cancelled before anything is disposed, so continuations that are still
            // pending see the cancellation.
            iCancellationTokenSource.Cancel();
            iCancellationTokenSource.Dispose();
            iFolders.Dispose();
        }
    }
}
