using System;
using System.Collections.Generic;
using System.Linq;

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
    class CalmRadioMediaEndpointSession : MediaEndpointSessionBase, IMediaEndpointSession
    {
        internal const string kCategory = "category";

        readonly ITagManager iTagManager;
        readonly CalmRadioClient iClient;
        readonly IBrowseTreeSupport iSupport;

        public CalmRadioMediaEndpointSession(ITagManager aTagManager, IWatchableThread aWatchableThread, CalmRadioClient aClient, IBrowseTreeSupport aSupport)
            : base(aWatchableThread)
        {
            iTagManager = aTagManager;
            iClient = aClient;
            iSupport = aSupport;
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
    }
}
