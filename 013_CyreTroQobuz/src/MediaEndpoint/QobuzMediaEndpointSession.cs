/*
 * Answers browse queries for the Qobuz endpoint. List builds the fixed lists of a tab, Browse
 * opens a list, artist, album or playlist datum, and Match runs a search by tag. Each query first
 * calls Restart for a fresh cancellation token. It then passes Show a function that starts the
 * snapshot task, a mapper from a Qobuz item to a datum, the token and the callback. List datums
 * carry their list name under QobuzMediaDatumFactory.kList, and BrowseList switches on that name
 * to pick the client call. Items browsed under a datum take it as their parent; search results
 * have none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// Browses Qobuz through a QobuzClient. Each query cancels the one before it; its snapshot
    /// replaces Snapshot on the watchable thread before the caller is called back.
    /// </summary>
    class QobuzMediaEndpointSession : MediaEndpointSessionBase, IMediaEndpointSession
    {
        // Featured album lists are keyed by the service's own slug.
        internal const string kNewReleases = "new-releases";
        /// <summary>
        /// These featured names are passed to GetFeaturedAlbums as they stand, so they must match
        /// the service's list types.
        /// </summary>
        internal const string kMostStreamed = "most-streamed";
        internal const string kBestSellers = "best-sellers";
        internal const string kPressAwards = "press-awards";
        internal const string kEditorPicks = "editor-picks";
        /// <summary>
        /// Never sent as its own name: BrowseList fetches this list as the editor-picks featured
        /// playlists.
        /// </summary>
        internal const string kQobuzPlaylists = "qobuz-playlists";
        /// <summary>
        /// The favourite, user-playlist and purchased names only select the client call in
        /// BrowseList.
        /// </summary>
        internal const string kFavouriteAlbums = "favourite-albums";
        internal const string kFavouriteArtists = "favourite-artists";
        internal const string kFavouriteTracks = "favourite-tracks";
        internal const string kUserPlaylists = "user-playlists";
        internal const string kPurchasedAlbums = "purchased-albums";
        internal const string kPurchasedTracks = "purchased-tracks";

        readonly ITagManager iTagManager;
        readonly QobuzClient iClient;
        readonly QobuzMediaDatumFactory iFactory;
        readonly ILocalisation iLocalisation;

        public QobuzMediaEndpointSession(ITagManager aTagManager, IWatchableThread aWatchableThread, QobuzClient aClient,
                                         QobuzMediaDatumFactory aFactory, ILocalisation aLocalisation)
            : base(aWatchableThread)
        {
            iTagManager = aTagManager;
            iClient = aClient;
            iFactory = aFactory;
            iLocalisation = aLocalisation;
        }

        /// <summary>
        /// The tabs: Featured is Discover, Favourites is My Qobuz, Availability is Purchased.
        /// </summary>
        public void List(ITag aTag, Action aCallback)
        {
            // Restart cancels the query before this one. The token it returns goes to every client
            // call and to Show, so a superseded query does not replace Snapshot.
            var token = Restart();
            var lists = new List<IMediaDatum>();
            // These arrays tell each list what kind of item it holds. The favourite-tracks and
            // purchased-tracks lists pass none, so they carry only the title tag.
            var albums = new[] { iTagManager.Audio.Album };
            var playlists = new[] { iTagManager.Playlist.Playlist };

            if (aTag == iTagManager.Browse.Featured)
            {
                lists.Add(iFactory.CreateList(kNewReleases, iLocalisation.NewReleases, albums));
                lists.Add(iFactory.CreateList(kQobuzPlaylists, iLocalisation.QobuzPlaylists, playlists));
                lists.Add(iFactory.CreateList(kMostStreamed, iLocalisation.MostStreamed, albums));
                lists.Add(iFactory.CreateList(kBestSellers, iLocalisation.BestSellers, albums));
                lists.Add(iFactory.CreateList(kEditorPicks, iLocalisation.QobuzPicks, albums));
                lists.Add(iFactory.CreateList(kPressAwards, iLocalisation.PressAwards, albums));
            }
            else if (aTag == iTagManager.Browse.Favourites)
            {
                lists.Add(iFactory.CreateList(kFavouriteAlbums, iLocalisation.FavouriteAlbums, albums));
                lists.Add(iFactory.CreateList(kFavouriteArtists, iLocalisation.FavouriteArtists, iTagManager.Audio.Artist, iTagManager.Audio.Album));
                lists.Add(iFactory.CreateList(kFavouriteTracks, iLocalisation.FavouriteTracks));
                lists.Add(iFactory.CreateList(kUserPlaylists, iLocalisation.UserPlaylists, playlists));
            }
            else if (aTag == iTagManager.Audio.Availability)
            {
                lists.Add(iFactory.CreateList(kPurchasedAlbums, iLocalisation.PurchasedAlbums, albums));
                lists.Add(iFactory.CreateList(kPurchasedTracks, iLocalisation.PurchasedTracks));
            }
            else
            {
                // For an unknown tag, lists stays empty, so Show still delivers an empty snapshot
                // and calls back.
                Do.Assert(false, "Unknown Qobuz list " + aTag);
            }

            // The lists already exist, so a completed task wraps them, and the identity mapper
            // passes the datums through unchanged.
            Show(() => Task.FromResult<ISnapshot<IMediaDatum>>(new ListSnapshot<IMediaDatum>(lists)), d => d, token, aCallback);
        }

        public void Browse(IMediaDatum aDatum, Action aCallback)
        {
            var token = Restart();

            switch (iFactory.Support.GetDatumType(aDatum))
            {
                case EDatumType.container:
                    // Only list datums from CreateList are containers here. Their list name is
                    // read back from the kList key.
                    BrowseList(aDatum, iFactory.Support.Search(aDatum, QobuzMediaDatumFactory.kList), token, aCallback);
                    break;
                case EDatumType.artist:
                    // Artist key ids are kept as strings in datums, but this call needs a uint.
                    // The parse runs when Show invokes the lambda.
                    Show(() => iClient.GetArtistAlbums(uint.Parse(iFactory.Support.GetKeyId(aDatum)), token), a => iFactory.CreateAlbum(aDatum, a), token, aCallback);
                    break;
                case EDatumType.album:
                    // Tracks take the album datum as parent, so CreateTrack can fall back on its
                    // album title and artwork.
                    Show(() => iClient.GetAlbumTracks(iFactory.Support.GetKeyId(aDatum), token), t => iFactory.CreateTrack(aDatum, t), token, aCallback);
                    break;
                case EDatumType.playlist:
                    // CreatePlaylist sets no album title but may set artwork. A track without its
                    // own album image therefore takes the playlist's image.
                    Show(() => iClient.GetPlaylistTracks(iFactory.Support.GetKeyId(aDatum), token), t => iFactory.CreateTrack(aDatum, t), token, aCallback);
                    break;
                default:
                    // Tracks and any other kind end here. Show is not called, so aCallback is not
                    // invoked.
                    Do.Assert(false, "Qobuz datum cannot be browsed: " + aDatum.Id);
                    break;
            }
        }

        public void Match(ITag aTag, string aValue, Action aCallback)
        {
            var token = Restart();

            // Each searchable tag picks one client search. For any other tag, Show is not called
            // and aCallback is not invoked.
            if (aTag == iTagManager.Audio.Track)
            {
                Show(() => iClient.SearchTracks(aValue, token), t => iFactory.CreateTrack(null, t), token, aCallback);
            }
            else if (aTag == iTagManager.Audio.Album)
            {
                Show(() => iClient.SearchAlbums(aValue, token), a => iFactory.CreateAlbum(null, a), token, aCallback);
            }
            else if (aTag == iTagManager.Audio.Artist)
            {
                Show(() => iClient.SearchArtists(aValue, token), a => iFactory.CreateArtist(null, a), token, aCallback);
            }
            else if (aTag == iTagManager.Playlist.Playlist)
            {
                Show(() => iClient.SearchPlaylists(aValue, token), p => iFactory.CreatePlaylist(null, p), token, aCallback);
            }
        }

        public void Search(string aValue, Action aCallback)
        {
            // Throws before calling Restart, so a query already running is not cancelled.
            throw new NotSupportedException();
        }

        public void Link(ITag aTag, string aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        void BrowseList(IMediaDatum aDatum, string aList, CancellationToken aToken, Action aCallback)
        {
            switch (aList)
            {
                case kNewReleases:
                case kMostStreamed:
                case kBestSellers:
                case kPressAwards:
                case kEditorPicks:
                    // The five featured album lists pass their own name to the service as the list
                    // type.
                    Show(() => iClient.GetFeaturedAlbums(aList, aToken), a => iFactory.CreateAlbum(aDatum, a), aToken, aCallback);
                    break;
                case kQobuzPlaylists:
                    // The Qobuz playlists list asks for featured playlists of the editor-picks
                    // type, not for its own name.
                    Show(() => iClient.GetFeaturedPlaylists(kEditorPicks, aToken), p => iFactory.CreatePlaylist(aDatum, p), aToken, aCallback);
                    break;
                case kFavouriteAlbums:
                    // Favourites are fetched fresh on each browse, separately from the id sets
                    // cached by QobuzFavourites.
                    Show(() => iClient.GetUserFavouriteAlbums(null, aToken), a => iFactory.CreateAlbum(aDatum, a), aToken, aCallback);
                    break;
                case kFavouriteArtists:
                    Show(() => iClient.GetUserFavouriteArtists(null, aToken), a => iFactory.CreateArtist(aDatum, a), aToken, aCallback);
                    break;
                case kFavouriteTracks:
                    Show(() => iClient.GetUserFavouriteTracks(null, aToken), t => iFactory.CreateTrack(aDatum, t), aToken, aCallback);
                    break;
                case kUserPlaylists:
                    Show(() => iClient.GetUserPlaylists(null, aToken), p => iFactory.CreatePlaylist(aDatum, p), aToken, aCallback);
                    break;
                case kPurchasedAlbums:
                    Show(() => iClient.GetPurchasedAlbums(null, aToken), a => iFactory.CreateAlbum(aDatum, a), aToken, aCallback);
                    break;
                case kPurchasedTracks:
                    Show(() => iClient.GetPurchasedTracks(null, aToken), t => iFactory.CreateTrack(aDatum, t), aToken, aCallback);
                    break;
                default:
                    Do.Assert(false, "Unknown Qobuz list " + aList);
                    break;
            }
        }
    }
}
