using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using Ralvivel.Objects;

namespace Ralvivel.MediaEndpoint
{
    /// <summary>
    /// Browses a catalogue service: List shows the root, Browse and Link follow an item's catalogue
    /// URL (its Browse.Link), Match searches one kind of item. A container that can page is read
    /// page by page as the snapshot is read. Each query cancels the one before it; its snapshot
    /// replaces Snapshot on the watchable thread before the caller is called back.
    /// </summary>
    internal class RalvivelMediaEndpointSession : MediaEndpointSessionBase, IMediaEndpointSession
    {
        private readonly ITagManager tagManager;
        private readonly IRalvivelClient client;
        private readonly RalvivelMediaDatumFactory datumFactory;

        public RalvivelMediaEndpointSession(ITagManager tagManager, IWatchableThread thread, IRalvivelClient client, RalvivelMediaDatumFactory datumFactory)
            : base(thread)
        {
            this.tagManager = tagManager;
            this.client = client;
            this.datumFactory = datumFactory;
        }

        /// <summary>
        /// The service has one list, its root, whatever the tag.
        /// </summary>
        public void List(ITag aTag, System.Action aCallback)
        {
            var token = this.Restart();
            this.Show<IMediaDatum>(async () =>
            {
                var entries = await this.client.GetRootBrowseTree(token);
                return new ListSnapshot<IMediaDatum>(entries.Select(this.datumFactory.CreateContainer).ToList());
            }, d => d, token, aCallback);
        }

        public void Browse(IMediaDatum aDatum, System.Action aCallback)
        {
            this.Link(this.tagManager.Browse.Link, aDatum[this.tagManager.Browse.Link]?.Value, aCallback);
        }

        public void Link(ITag aTag, string aValue, System.Action aCallback)
        {
            Do.Assert(aTag == this.tagManager.Browse.Link, "Ralvivel links are catalogue URLs");
            Do.Assert(!string.IsNullOrEmpty(aValue), "Ralvivel item has no catalogue URL");
            var token = this.Restart();
            this.ShowContents(this.client.GetContainerContents(aValue, token), token, aCallback);
        }

        public void Match(ITag aTag, string aValue, System.Action aCallback)
        {
            var token = this.Restart();
            Task<IRalvivelObject> search;
            if (aTag == this.tagManager.Audio.Album)
            {
                search = this.client.SearchAlbums(aValue, token);
            }
            else if (aTag == this.tagManager.Audio.Artist)
            {
                search = this.client.SearchArtists(aValue, token);
            }
            else if (aTag == this.tagManager.Playlist.Playlist)
            {
                search = this.client.SearchPlaylists(aValue, token);
            }
            else if (aTag == this.tagManager.Audio.Track)
            {
                search = this.client.SearchTracks(aValue, token);
            }
            else if (aTag == this.tagManager.Radio.Station)
            {
                search = this.client.SearchRadio(aValue, token);
            }
            else
            {
                throw new NotSupportedException("Ralvivel cannot search by " + aTag);
            }
            this.ShowContents(search, token, aCallback);
        }

        public void Search(string aValue, System.Action aCallback)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A container's entries; one that can page is fetched a range at a time as it is read.
        /// </summary>
        private void ShowContents(Task<IRalvivelObject> aFetch, CancellationToken aToken, System.Action aCallback)
        {
            this.Show<IMediaDatum>(async () =>
            {
                var container = (await aFetch).AsBrowsable();
                if (container?.BrowseContent == null)
                {
                    throw new Exception("Ralvivel item has no contents");
                }
                var contents = container.BrowseContent;
                return contents.CanPage
                    ? new PagingRalvivelSnapshot(this.client, contents, this.datumFactory.CreateContainer)
                    : (ISnapshot<IMediaDatum>)new ListSnapshot<IMediaDatum>(contents.Entries.Select(this.datumFactory.CreateContainer).ToList());
            }, d => d, aToken, aCallback);
        }
    }
}
