/*
 * Turns TuneIn queries into a watchable snapshot of media datums. Browse and Match each choose a
 * client query and hand it to Run. Run cancels the query before it and waits for the new one.
 * Then, on the watchable thread, it either replaces Snapshot and calls the callback, or reports
 * the failure through Error. CreateDatum maps each body read to a section, station, show, episode
 * or link container. Sections keep the link of the list they came from, so browsing one reads that
 * list again with the section's key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.TuneIn.MediaEndpoint
{
    /// <summary>
    /// Browses TuneIn: no datum gives the home list; a link or a show is followed to its list; a
    /// section of a list (an entry with children) is read again from the list it came from.
    /// Stations and shows carry their preset state as Favourited; stations and episodes play from
    /// their Tune link. Each query cancels the one before it.
    /// </summary>
    internal class TuneInMediaEndpointSession : IMediaEndpointSession
    {
        /// <summary>
        /// Container kinds: kLink for entries followed by their own link, kSection for groups
        /// inside a list. Browse looks for kSection.
        /// </summary>
        private const string kLink = "link";
        private const string kSection = "section";

        private readonly ITagManager iTagManager;
        private readonly IWatchableThread iThread;
        private readonly TuneInClient iClient;
        private readonly IBrowseTreeSupport iSupport;
        private readonly DisposeHandler iDisposeHandler;

        private Action<Exception> iErrorAction;
        private IWatchableSnapshot<IMediaDatum> iSnapshot;
        private CancellationTokenSource iCancellationTokenSource;

        public TuneInMediaEndpointSession(ITagManager aTagManager, IWatchableThread aThread, TuneInClient aClient, IBrowseTreeSupport aSupport)
        {
            iTagManager = aTagManager;
            iThread = aThread;
            iClient = aClient;
            iSupport = aSupport;
            iDisposeHandler = new DisposeHandler();
        }

        public IWatchableSnapshot<IMediaDatum> Snapshot
        {
            get
            {
                using (iDisposeHandler.Lock())
                {
                    return iSnapshot;
                }
            }
        }

        public Action<Exception> Error
        {
            set { iErrorAction = value; }
        }

        public void Browse(IMediaDatum aDatum, Action aCallback)
        {
            // No datum means the home list. It has no link, so sections found there carry a null
            // link.
            if (aDatum == null)
            {
                Run(aToken => iClient.BrowseHome(aToken), null, aCallback);
                return;
            }
            // This is null when the datum has no Browse.Link tag.
            var link = aDatum[iTagManager.Browse.Link]?.Value;
            // Only containers are searched for a section key, and section containers are made with
            // kSection. For example, a section built with key K from list L is re-read by
            // BrowseWithKey(L, K). Link containers, shows and all other datums fall through to
            // BrowseIntoBody.
            var section = iSupport.GetDatumType(aDatum) == EDatumType.container ? iSupport.Search(aDatum, kSection) : null;
            if (section != null)
            {
                Run(aToken => iClient.BrowseWithKey(link, section, aToken), link, aCallback);
            }
            else
            {
                Run(aToken => iClient.BrowseIntoBody(link, aToken), link, aCallback);
            }
        }

        public void Match(ITag aTag, string aValue, Action aCallback)
        {
            // Tags are compared by reference. For any other tag no query runs and aCallback is
            // never called.
            if (aTag == iTagManager.Radio.Station)
            {
                Run(aToken => iClient.SearchStations(aValue, aToken), null, aCallback);
            }
            else if (aTag == iTagManager.Radio.Show)
            {
                Run(aToken => iClient.SearchShows(aValue, aToken), null, aCallback);
            }
            else if (aTag == iTagManager.Audio.Artist)
            {
                Run(aToken => iClient.SearchByArtist(aValue, aToken), null, aCallback);
            }
        }

        public void List(ITag aTag, Action aCallback)
        {
            // Only Browse and Match are supported.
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

        /// <summary>
        /// The datums of a list are made as they are read; sections remember the list they are
        /// part of (aLink).
        /// </summary>
        private void Run<T>(Func<CancellationToken, Task<ISnapshot<T>>> aQuery, string aLink, Action aCallback) where T : IBody
        {
            // The cancellation source is swapped without a lock, so every call must come from the
            // watchable thread.
            iThread.Assert();
            // The earlier query is cancelled, so its result fails the token check below and is
            // dropped.
            iCancellationTokenSource?.Cancel();
            iCancellationTokenSource = new CancellationTokenSource();
            var token = iCancellationTokenSource.Token;

            // The result is handled on the watchable thread. WhenNotDisposed skips it if the
            // session has already been disposed.
            aQuery(token).ContinueWith(t => iThread.Schedule(() => iDisposeHandler.WhenNotDisposed(() =>
            {
                // A superseded query is dropped silently, even one that failed.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // The client cancels a query whose request failed.
                if (t.IsFaulted || t.IsCanceled)
                {
                    // A cancellation is reported as a TaskCanceledException, so Error always
                    // receives an exception.
                    iErrorAction?.Invoke(t.IsFaulted ? t.Exception.GetBaseException() : new TaskCanceledException("TuneIn request failed"));
                    return;
                }
                // The snapshot builds datums from bodies as they are read, and passes aLink so
                // that sections can be browsed again.
                iSnapshot = new WatchableSnapshot<T>(iThread, t.Result, aItem => CreateDatum(aItem, aLink), OnError, () => { });
                aCallback();
            })));
        }

        private IMediaDatum CreateDatum(IBody aBody, string aLink)
        {
            MediaDatum datum;
            // A body with children and an empty Link becomes a section. Its key is Key, or Text
            // when Key is null. A body that has children and a link goes through the switch
            // instead.
            if (aBody.Children != null && aBody.Children.Count > 0 && string.IsNullOrEmpty(aBody.Link))
            {
                datum = iSupport.CreateContainer(null, kSection, aBody.Key ?? aBody.Text, iTagManager.Container.Title);
                datum.Add(iTagManager.Container.Title, aBody.Text);
                datum.Add(iTagManager.Browse.Link, aLink);
                return datum;
            }
            // Stations, shows and episodes are all given the body's Id as the "id" parameter.
            var parameters = new Dictionary<string, string> { { "id", aBody.Id } };
            switch (aBody.Item)
            {
                case "station":
                    datum = iSupport.CreateRadioStation(null, aBody.Id, parameters);
                    datum.Add(iTagManager.Audio.Uri, aBody.Link);
                    // bool.ToString stores "True" or "False".
                    datum.Add(iTagManager.Audio.Favourited, aBody.IsPreset.ToString());
                    break;
                case "show":
                    datum = iSupport.CreateRadioShow(null, aBody.Id, parameters);
                    // A show keeps Browse.Link so that browsing it follows the link. Stations and
                    // episodes keep Audio.Uri, which is what gets played.
                    datum.Add(iTagManager.Browse.Link, aBody.Link);
                    datum.Add(iTagManager.Audio.Favourited, aBody.IsPreset.ToString());
                    break;
                case "topic":
                    datum = iSupport.CreateEpisode(null, aBody.Id, parameters);
                    datum.Add(iTagManager.Audio.Uri, aBody.Link);
                    break;
                default:
                    // Any other item becomes a link container. Its key is Id, then Key, then Text,
                    // whichever is first non-null. It returns early, so it gets no description or
                    // artwork.
                    datum = iSupport.CreateContainer(null, kLink, aBody.Id ?? aBody.Key ?? aBody.Text, iTagManager.Container.Title);
                    datum.Add(iTagManager.Container.Title, aBody.Text);
                    datum.Add(iTagManager.Browse.Link, aBody.Link);
                    return datum;
            }
            // Subtext and Image are added only when they are non-empty.
            datum.Add(iTagManager.Audio.Title, aBody.Text);
            if (!string.IsNullOrEmpty(aBody.Subtext))
            {
                datum.Add(iTagManager.Audio.Description, aBody.Subtext);
            }
            if (!string.IsNullOrEmpty(aBody.Image))
            {
                datum.Add(iTagManager.Audio.Artwork, aBody.Image);
            }
            return datum;
        }

        private void OnError(Exception aException)
        {
            // Snapshot errors are delivered on the watchable thread, and never after the session
            // is disposed.
            iThread.Schedule(() => iDisposeHandler.WhenNotDisposed(() => iErrorAction?.Invoke(aException.GetBaseException())));
        }

        public void Dispose()
        {
            iThread.Assert();
            // The dispose handler is closed first, so continuations already queued see the
            // disposal before the query is cancelled.
            iDisposeHandler.Dispose();
            iCancellationTokenSource?.Cancel();
        }
    }
}
