using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    /// <summary>
    /// What media endpoint sessions share: each query cancels the one before it (Restart); its
    /// snapshot replaces Snapshot on the watchable thread before the caller is called back (Show).
    /// </summary>
    public abstract class MediaEndpointSessionBase
    {
        readonly IWatchableThread iWatchableThread;
        readonly DisposeHandler iDisposeHandler;

        Action<Exception> iErrorAction;
        IWatchableSnapshot<IMediaDatum> iSnapshot;
        CancellationTokenSource iCancellationTokenSource;

        protected MediaEndpointSessionBase(IWatchableThread aWatchableThread)
        {
            iWatchableThread = aWatchableThread;
            iDisposeHandler = new DisposeHandler();
        }

        public IWatchableSnapshot<IMediaDatum> Snapshot => iSnapshot;

        public Action<Exception> Error
        {
            set { iErrorAction = value; }
        }

        public void Dispose()
        {
            iDisposeHandler.Dispose();
            iCancellationTokenSource?.Cancel();
            iCancellationTokenSource = null;
        }

        protected CancellationToken Restart()
        {
            iWatchableThread.Assert();

            iCancellationTokenSource?.Cancel();
            iCancellationTokenSource = new CancellationTokenSource();
            return iCancellationTokenSource.Token;
        }

        /// <summary>
        /// Fetches the snapshot and, back on the watchable thread and unless superseded or disposed,
        /// makes it the session's snapshot and calls back; a failure goes to Error instead.
        /// </summary>
        protected void Show<T>(Func<Task<ISnapshot<T>>> aFetch, Func<T, IMediaDatum> aCreate, CancellationToken aToken, Action aCallback)
        {
            Task<ISnapshot<T>> task;
            try
            {
                // A fetch may throw at once, e.g. Qobuz's user lists when the session is not signed in.
                task = aFetch();
            }
            catch (Exception e)
            {
                task = Task.FromException<ISnapshot<T>>(e);
            }

            task.ContinueWith(t => iWatchableThread.Schedule(() =>
            {
                if (aToken.IsCancellationRequested)
                {
                    return;
                }

                if (!t.IsCompletedSuccessfully)
                {
                    OnError(t.Exception?.GetBaseException() ?? new TaskCanceledException());
                    return;
                }

                iDisposeHandler.WhenNotDisposed(() =>
                {
                    iSnapshot = new WatchableSnapshot<T>(iWatchableThread, t.Result, aCreate, OnError, () => { });
                    aCallback();
                });
            }), TaskScheduler.Default);
        }

        void OnError(Exception aException)
        {
            iWatchableThread.ScheduleWhenNotDisposed(iDisposeHandler, () => iErrorAction?.Invoke(aException.GetBaseException()));
        }
    }
}
