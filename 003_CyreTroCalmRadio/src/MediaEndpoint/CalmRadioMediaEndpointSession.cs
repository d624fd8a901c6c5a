using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// Browses Calm Radio through a CalmRadioClient: the categories, each category's channels, and the
    /// user's favourite channels. Channels are stations that play from their best stream. Each query
    /// cancels the one before it; its snapshot replaces Snapshot on the watchable thread before the
    /// caller is called back.
    /// </summary>
    class CalmRadioMediaEndpointSession : IMediaEndpointSession
    {
        internal const string kCategory = "category";

        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly CalmRadioClient iClient;
        readonly IBrowseTreeSupport iSupport;
        readonly DisposeHandler iDisposeHandler;

        Action<Exception> iErrorAction;
        IWatchableSnapshot<IMediaDatum> iSnapshot;
        CancellationTokenSource iCancellationTokenSource;

        public CalmRadioMediaEndpointSession(ITagManager aTagManager, IWatchableThread aWatchableThread, CalmRadioClient aClient, string aRootId)
        {
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;
            iClient = aClient;
            iSupport = new BrowseTreeSupport(aRootId, aTagManager);
            iDisposeHandler = new DisposeHandler();
        }

        public IWatchableSnapshot<IMediaDatum> Snapshot => iSnapshot;

        public Action<Exception> Error
        {
            set { iErrorAction = value; }
        }

        /// <summary>
        /// The tabs: Genre lists the categories, Favourites the user's channels.
        /// </summary>
        public void List(ITag aTag, Action aCallback)
        {
            var token = Restart();

            if (aTag == iTagManager.Audio.Genre)
            {
                Show(() => iClient.GetCategories(token), CreateCategory, token, aCallback);
            }
            else if (aTag == iTagManager.Browse.Favourites)
            {
                Show(() => iClient.GetFavouriteChannels(token), c => CreateChannel(null, c), token, aCallback);
            }
            else
            {
                Do.Assert(false, "Unknown Calm Radio list " + aTag);
            }
        }

        public void Browse(IMediaDatum aDatum, Action aCallback)
        {
            var token = Restart();
            var category = iSupport.Search(aDatum, kCategory);

            Do.Assert(category != null, "Calm Radio datum cannot be browsed: " + aDatum.Id);
            Show(() => iClient.GetChannels(category, token), c => CreateChannel(aDatum, c), token, aCallback);
        }

        public void Match(ITag aTag, string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        public void Search(string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        public void Link(ITag aTag, string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            iDisposeHandler.Dispose();
            iCancellationTokenSource?.Cancel();
            iCancellationTokenSource = null;
        }

        IMediaDatum CreateCategory(ICategory aCategory)
        {
            var datum = iSupport.CreateContainer(null, kCategory, aCategory.Id, iTagManager.Container.Title);
            datum.Add(iTagManager.Container.Title, aCategory.Name);
            datum.Add(iTagManager.Container.Artwork, MediaServerUri(aCategory.Image));
            return datum;
        }

        /// <summary>
        /// The stream with the highest bit rate is played; the service names streams by bit rate.
        /// </summary>
        IMediaDatum CreateChannel(IMediaDatum aParent, IChannel aChannel)
        {
            var datum = iSupport.CreateRadioStation(aParent, aChannel.Id);
            datum.Add(iTagManager.Audio.Title, aChannel.Title);
            datum.Add(iTagManager.Audio.Description, aChannel.Description ?? string.Empty);
            datum.Add(iTagManager.Audio.Artwork, MediaServerUri(aChannel.Image));
            var stream = aChannel.Streams?.OrderByDescending(s => int.TryParse(s.Key, out var bitrate) ? bitrate : 0).Select(s => s.Value).FirstOrDefault();
            if (stream != null)
            {
                datum.Add(iTagManager.Audio.Uri, MediaServerUri(stream));
            }
            return datum;
        }

        /// <summary>
        /// The service gives its images and streams as paths on its media server, the artwork server.
        /// </summary>
        string MediaServerUri(string aPath)
        {
            if (string.IsNullOrEmpty(aPath) || Uri.IsWellFormedUriString(aPath, UriKind.Absolute))
            {
                return aPath ?? string.Empty;
            }
            return iClient.ArtworkServer.TrimEnd('/') + "/" + aPath.TrimStart('/');
        }

        CancellationToken Restart()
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
        void Show<T>(Func<Task<ISnapshot<T>>> aFetch, Func<T, IMediaDatum> aCreate, CancellationToken aToken, Action aCallback)
        {
            aFetch().ContinueWith(t => iWatchableThread.Schedule(() =>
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
            iWatchableThread.Schedule(() =>
            {
                iDisposeHandler.WhenNotDisposed(() => iErrorAction?.Invoke(aException.GetBaseException()));
            });
        }
    }
}
