/*
 * Serves a music catalogue as browsable media data. List builds the top menus for a tag, Browse
 * descends into a container or an artist, album or playlist, and Match runs a text search for one
 * tag. Each request cancels the previous one's token source and then goes through CreateSnapshot
 * or CreateSortedSnapshot, which switch to the watchable thread, watch favourites changes for the
 * given tags and call DoCreateSnapshot to run the client query. The finished WatchableSnapshot is
 * stored by the callback from CreateSnapshotCallback, so Snapshot returns it, and then the
 * caller's callback runs. Containers record their menu position as "root", "level1" and "level2"
 * keys, which Browse reads back to choose the next query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// Keeps at most one live request. iCancellationTokenSource and iFavouritesWatcher are replaced
    /// by each new request and released in Dispose. List, Browse, Match and Dispose assert that
    /// they run on the watchable thread.
    /// </summary>
    class TidalMediaEndpointSession : IMediaEndpointSession
    {
        /// <summary>
        /// These are the type names given to containers as they are created. Browse passes them to
        /// iFactory.Support.Search to read values back: the root name under kRoot, the first-level
        /// path or leaf type under kLevel1, and a genre tab's leaf type under kLevel2.
        /// </summary>
        internal const String kRoot = "root";
        internal const String kLevel1 = "level1";
        internal const String kLevel2 = "level2";
        internal const String kNew = "new";
        /// <summary>
        /// These are browse-root paths that GetLocalisedRootName maps to localised labels. Any
        /// other path keeps the root's own name.
        /// </summary>
        internal const String kRecommended = "recommended";
        internal const String kTop = "top";
        internal const String kLocal = "local";
        internal const String kExclusive = "exclusive";

        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly TidalClient iClient;
        readonly TidalMediaDatumFactory iFactory;
        readonly DisposeHandler iDisposeHandler;
        readonly ILocalisation iLocalisation;
        /// <summary>
        /// This is the session-wide token. List and Browse link each request's token to it, so
        /// cancelling it also cancels the current request.
        /// </summary>
        readonly CancellationToken iCancellationToken;
        readonly IFavouritesManager iFavouritesManager;

        /// <summary>
        /// Set through Error. It may stay null, and OnError checks for that before calling it.
        /// </summary>
        Action<Exception> iErrorAction;
        /// <summary>
        /// Holds the last snapshot delivered through CreateSnapshotCallback. It is null until the
        /// first request completes.
        /// </summary>
        IWatchableSnapshot<IMediaDatum> iTidalSnapshot;
        /// <summary>
        /// This is the source for the current request. It is cancelled and replaced by every List,
        /// Browse or Match, and cancelled and cleared by Dispose.
        /// </summary>
        CancellationTokenSource iCancellationTokenSource;
        /// <summary>
        /// This is the subscription that rebuilds the current list when a watched favourites
        /// collection changes. CreateSnapshot replaces it and Dispose releases it.
        /// </summary>
        IDisposable iFavouritesWatcher;

        public TidalMediaEndpointSession(ITagManager aTagManager, IWatchableThread aWatchableThread,
                                  TidalClient aClient, ILocalisation aLocalisation, CancellationToken aCancellationToken, IFavouritesManager aFavouritesManager, ohLog.ILog aLog,
                                  TidalMediaDatumFactory aFactory)
        {
            // The constructor only stores dependencies and creates the dispose handler. No request
            // starts until List, Browse or Match is called.
            iTagManager = aTagManager;
            iFavouritesManager = aFavouritesManager;
            iWatchableThread = aWatchableThread;
            iClient = aClient;
            iFactory = aFactory;
            iDisposeHandler = new DisposeHandler();
            iLocalisation = aLocalisation;

            iCancellationToken = aCancellationToken;
        }

        public IWatchableSnapshot<IMediaDatum> Snapshot
        {
            get
            {
                // Reads under the dispose handler's lock. The result is the snapshot from the
                // latest completed request, or null if none has completed yet.
                using (iDisposeHandler.Lock())
                {
                    return iTidalSnapshot;
                }
            }
        }
        public Action<Exception> Error
        {
            // The action receives the base exception of a failure, called by OnError on the
            // watchable thread.
            set { iErrorAction = value; }
        }

        public void List(ITag aTag, Action aCallback)
        {
            // List maps the tag to a browse root with GetListRoot and builds that root's top menu.
            // Featured and rising share ListTidalBrowseRoot. The playlist tag lists the mood
            // roots.
            iWatchableThread.Assert();

            // The previous request is cancelled first because DoCreateSnapshot and the sort step
            // check the token before calling back. Without this, a slower earlier request could
            // overwrite the newer snapshot.
            if (iCancellationTokenSource != null) {
                iCancellationTokenSource.Cancel();
            }
            // Linking to the session token means that cancelling either the session or a later
            // request stops this one.
            iCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(iCancellationToken);
            var cancellationToken = iCancellationTokenSource.Token;

            ETidalBrowseRoot browseRoot = GetListRoot(aTag);

            if (browseRoot == ETidalBrowseRoot.featured)
            {
                ListTidalBrowseRoot(browseRoot, displayRootName: true, aCancellationToken: cancellationToken, aCallback: aCallback);
            }
            else if (browseRoot == ETidalBrowseRoot.rising)
            {
                ListTidalBrowseRoot(browseRoot, displayRootName: false, aCancellationToken: cancellationToken, aCallback: aCallback);
            }
            else if (browseRoot == ETidalBrowseRoot.favourites)
            {
                ListFavourites(aCancellationToken: cancellationToken, aCallback: aCallback);
            }
            else if (browseRoot == ETidalBrowseRoot.genres)
            {
                ListGenres(aCancellationToken: cancellationToken, aCallback: aCallback);
            }
            else if (browseRoot == ETidalBrowseRoot.moods)
            {
                ListPlaylists(aCancellationToken: cancellationToken, aCallback: aCallback);
            }
            else
            {
                // This point is reached only when GetListRoot has already asserted on an unknown
                // tag.
                Do.Assert(false);
            }
        }

        public void Browse(IMediaDatum aDatum, Action aCallback)
        {
            // Browse descends from a datum. Containers are routed by the root and level keys they
            // carry. Any other datum is treated by its tags as an artist, album or playlist, and
            // its children are fetched by key id. A datum matching none of these starts no new
            // request, but the previous request is still cancelled.
            iWatchableThread.Assert();

            if (iCancellationTokenSource != null) {
                iCancellationTokenSource.Cancel();
            }
            iCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(iCancellationToken);
            var cancellationToken = iCancellationTokenSource.Token;

            // A container's children depend on which menu created it, so its stored keys decide
            // the query.
            if (iFactory.Support.GetDatumType(aDatum) == EDatumType.container)
            {
                // browsing a container
                String root = iFactory.Support.Search(aDatum, kRoot);
                
                Do.Assert(root != null);

                ETidalBrowseRoot browseRoot;
                // Root names come from ETidalBrowseRoot.ToString when ListFavourites, ListGenres
                // and ListPlaylists build their root datums, so TryParse turns them back into the
                // enum.
                Do.Assert(Enum.TryParse(root, out browseRoot));

                String type = iFactory.Support.Search(aDatum, kLevel1);

                Do.Assert(type != null);

                // For genres this is null at the first level. It is set once BrowseGenresLevel1
                // has created the kLevel2 tab containers.
                String path = iFactory.Support.Search(aDatum, kLevel2);

                if (browseRoot == ETidalBrowseRoot.favourites)
                {
                    EDatumType leafType;
                    // Favourites containers carry an EDatumType name such as "album" as their
                    // level1 key, as built in ListFavourites.
                    Do.Assert(Enum.TryParse(type, out leafType));

                    BrowseFavouritesLevel1(aDatum, leafType, cancellationToken, aCallback);
                }
                else if (browseRoot == ETidalBrowseRoot.moods)
                {
                    // Mood containers hold only playlists, so the leaf type is fixed here rather
                    // than read from the datum.
                    BrowseLeafType(aDatum, root, type, EDatumType.playlist, cancellationToken, aCallback);
                }
                else if (browseRoot == ETidalBrowseRoot.featured || browseRoot == ETidalBrowseRoot.rising)
                {
                    // Featured and rising containers do not store a leaf type.
                    // BrowseVariableLeafType infers it from the container's tags.
                    BrowseVariableLeafType(aDatum, root, type, cancellationToken, aCallback);
                }
                else
                {
                    Do.Assert(browseRoot == ETidalBrowseRoot.genres);
                    // A genre container from ListGenres has a level1 path and no level2 key, so
                    // BrowseGenresLevel1 builds its tabs. Picking the albums tab then gives level2
                    // "album", and BrowseLeafType fetches that genre's albums.
                    if (path == null)
                    {
                        BrowseGenresLevel1(aDatum, root, type, cancellationToken, aCallback);
                    }
                    else
                    {
                        EDatumType leafType;
                        Do.Assert(Enum.TryParse(path, out leafType));

                        BrowseLeafType(aDatum, root, type, leafType, cancellationToken, aCallback);
                    }
                }
            }
            else
            {
                // The tags are tested in this order, so a datum tagged with both Artist and Album
                // is browsed as an artist.
                if (aDatum.Type.Contains(iTagManager.Audio.Artist))
                {
                    var tags = new ITag[] { iTagManager.Audio.Artist };

                    // The key id is parsed as uint inside the query function, so a non-numeric id
                    // throws there. DoCreateSnapshot catches that and reports it through OnError.
                    // The albums are sorted with ArtistAlbumComparer before delivery.
                    this.CreateSortedSnapshot<IAlbum>(() => iClient.GetArtistAlbums(uint.Parse(iFactory.Support.GetKeyId(aDatum)), EAlbumTypeFilter.All, cancellationToken),
                        (IAlbum aAlbum) => iFactory.CreateAlbum(aDatum: aDatum,
                                                                aAlbum: aAlbum,
                                                                artistId: iFactory.Support.GetKeyId(aDatum)),
                                                                new ArtistAlbumComparer(iTagManager),
                                                                tags,
                                                                cancellationToken, aCallback: CreateSnapshotCallback(aCallback));
                }
                else if (aDatum.Type.Contains(iTagManager.Audio.Album))
                {
                    var tags = new ITag[] { iTagManager.Audio.Album, iTagManager.Audio.Track };

                    // Album tracks are sorted with AlbumTrackComparer. Watching both the Album and
                    // Track tags means a change to either favourites collection rebuilds the list.
                    this.CreateSortedSnapshot<ITrack>(() => iClient.GetAlbumTracks(uint.Parse(iFactory.Support.GetKeyId(aDatum)), cancellationToken),
                                              (ITrack t) => iFactory.CreateTrack(aDatum: aDatum,
                                                                            aTrack: t),
                                                                            new AlbumTrackComparer(iTagManager),
                                                                            tags,
                                                                            cancellationToken, aCallback: CreateSnapshotCallback(aCallback));
                }
                else if (aDatum.Type.Contains(iTagManager.Playlist.Playlist))
                {
                    var tags = new ITag[] { iTagManager.Audio.Track, iTagManager.Playlist.Playlist };

                    // The playlist id is passed as a string and no comparer is used, so tracks
                    // keep the order the client returns.
                    this.CreateSnapshot<ITrack>(() => iClient.GetPlaylistTracks(aPlaylistId: iFactory.Support.GetKeyId(aDatum),
                                                                                aCancellationToken: cancellationToken),
                                                                                (ITrack aTrack) => iFactory.CreateTrack(aDatum: aDatum,
                                                                                            aTrack: aTrack, listInAlbumsCollection: false),
                                                                                tags, cancellationToken,
                                                                                aCallback: CreateSnapshotCallback(aCallback));
                }
            }
        }

        public void Match(ITag aTag, String aValue, Action aCallback)
        {
            // Match searches by text for the single tag given. The resulting datums have no
            // parent. A tag other than the four handled below starts nothing, although the
            // previous request is still cancelled.
            iWatchableThread.Assert();

            if (iCancellationTokenSource != null)
            {
                iCancellationTokenSource.Cancel();
            }

            // This source is not linked to the session token. Only a later request or Dispose
            // cancels it.
            iCancellationTokenSource = new CancellationTokenSource();

            var cancellationToken = iCancellationTokenSource.Token;
            var tags = new ITag[] { aTag };

            if (aTag.Equals(iTagManager.Audio.Track))
            {
                this.CreateSnapshot<ITrack>(() => iClient.SearchTracks(query: aValue, cancellationToken: cancellationToken),
                                            (ITrack t) => iFactory.CreateTrack(null, t), tags, cancellationToken,
                                            aCallback: CreateSnapshotCallback(aCallback));
            }
            else if (aTag.Equals(iTagManager.Audio.Album))
            {
                this.CreateSnapshot<IAlbum>(() => iClient.SearchAlbums(aValue, cancellationToken),
                                            (a) => iFactory.CreateAlbum(null, a), tags, cancellationToken,
                                            aCallback: CreateSnapshotCallback(aCallback));
            }
            else if (aTag.Equals(iTagManager.Audio.Artist))
            {
                this.CreateSnapshot<IArtist>(() => iClient.SearchArtists(aValue, cancellationToken),
                                            (a) => iFactory.CreateArtist(null, a), tags, cancellationToken,
                                            aCallback: CreateSnapshotCallback(aCallback));
            }
            else if (aTag.Equals(iTagManager.Playlist.Playlist))
            {
                this.CreateSnapshot<IPlaylist>(() => iClient.SearchPlaylists(aValue, cancellationToken),
                                            (p) => iFactory.CreatePlaylist(null, p), tags, cancellationToken,
                                            aCallback: CreateSnapshotCallback(aCallback));
            }
        }

        
        // Search BY tags is not supported eg search for track by album name
        public void Search(String aValue, Action aAction)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Link is also unsupported and throws as soon as it is called.
        /// </summary>
        public void Link(ITag aTag, String aValue, Action aCallback)
        {
            throw new NotSupportedException();
        }

        private ETidalBrowseRoot GetListRoot(ITag aTag)
        {
            // These comparisons use ==, which on interface-typed values is reference equality. The
            // tag must therefore be the same instance the tag manager exposes.
            if (aTag == iTagManager.Browse.Featured)
            {
                return ETidalBrowseRoot.featured;
            }
            else if (aTag == iTagManager.Browse.Rising)
            {
                return ETidalBrowseRoot.rising;
            }
            else if (aTag == iTagManager.Audio.Genre)
            {
                return ETidalBrowseRoot.genres;
            }
            else if (aTag == iTagManager.Playlist.Playlist)
            {
                return ETidalBrowseRoot.moods;
            }
            else if (aTag == iTagManager.Browse.Favourites)
            {
                return ETidalBrowseRoot.favourites;
            }

            // After the assert, an out-of-range enum value is returned. None of List's branches
            // match it, so List reaches its own assert.
            Do.Assert(false);
            return (ETidalBrowseRoot)(-1);
        }

        private void ListTidalBrowseRoot(ETidalBrowseRoot aBrowseRoot, Boolean displayRootName, CancellationToken aCancellationToken, Action aCallback)
        {
            // This builds one menu level for featured or rising. It fetches the root's browse
            // roots as a single fragment, then adds up to three containers per root (albums,
            // playlists, tracks) according to its Has flags. The snapshot already holds datums, so
            // the factory function is identity and no favourites are watched.
            this.CreateSnapshot<IMediaDatum>(() =>
            {
                // If the fetch faults, reading fragmentTask.Result throws and faults this
                // continuation. DoCreateSnapshot's failure continuation then reports it, and
                // OnError unwraps it to the base exception.
                return this.FetchBrowseRootFragment(aBrowseRoot.ToString(), aCancellationToken)
                    .ContinueWith(
                        (Task<IFragment<IBrowseRoot>> fragmentTask) =>
                        {
                            List<IMediaDatum> data = new List<IMediaDatum>();
                            foreach (var fragment in fragmentTask.Result.Data)
                            {
                                // This intermediate container sits under a root datum named by the
                                // fragment's RootType and is keyed by the root's path. Browse
                                // later reads both values back from each child's parent chain.
                                var rootDatum = iFactory.CreateContainer(parent: CreateListRootDatum(fragment.RootType),
                                                                         type: kLevel1,
                                                                         key: fragment.Path,
                                                                         value: string.Empty,
                                                                         artworkUri: null,
                                                                         tags: new ITag[] {});
                                if (fragment.HasAlbums)
                                {
                                    // Browse does not read the "itemType" key.
                                    // BrowseVariableLeafType picks the leaf type from tags, so the
                                    // Album tag here is what makes this container list albums.
                                    data.Add(iFactory.CreateContainer(
                                        parent: rootDatum,
                                        type: "itemType",
                                        key: EDatumType.album.ToString(),
                                        value: GetLocalisedRootName(fragment, "albums"),
                                        artworkUri: string.Empty,
                                        tags: new ITag[] { iTagManager.Container.Title, iTagManager.Audio.Album }));
                                }

                                if (fragment.HasPlaylists)
                                {
                                    data.Add(iFactory.CreateContainer(
                                        parent: rootDatum,
                                        type: "itemType",
                                        key: EDatumType.playlist.ToString(),
                                        value: GetLocalisedRootName(fragment, "playlists"),
                                        artworkUri: string.Empty,
                                        tags: new ITag[] { iTagManager.Container.Title, iTagManager.Playlist.Playlist }));
                                }

                                // With only the Title tag, BrowseVariableLeafType falls through to
                                // the track type for this container.
                                if (fragment.HasTracks)
                                {
                                    data.Add(iFactory.CreateContainer(
                                        parent: rootDatum,
                                        type: "itemType",
                                        key: EDatumType.track.ToString(),
                                        value: GetLocalisedRootName(fragment, "tracks"),
                                        artworkUri: string.Empty,
                                        tags: new ITag[] { iTagManager.Container.Title }));
                                }
                            }

                            ISnapshot<IMediaDatum> snapshot = new ListSnapshot<IMediaDatum>(data);
                            return snapshot;
                        },
                        aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Current);
            }, aDatum => aDatum, new ITag[] {}, aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
        }

        // Expects a string that is a standard Tidal BrowseRoot subfolder
        private String GetLocalisedRootName(IBrowseRoot aRoot, String aType)
        {
            // Picks a localised label from the item kind and the root's path, falling back to the
            // root's own name. Example: "albums" with path "top" returns TopAlbums, but
            // "playlists" with "top" has no case and returns aRoot.Name.
            switch (aType) {
                case "albums":
                    switch (aRoot.Path) {
                        case kNew: return iLocalisation.NewAlbums;
                        case kRecommended: return iLocalisation.RecommendedAlbums;
                        case kTop: return iLocalisation.TopAlbums;
                        case kLocal: return iLocalisation.LocalAlbums;
                        default: return aRoot.Name; // Should not be localised
                    }
                case "playlists":
                    switch (aRoot.Path) {
                        case kNew: return iLocalisation.NewPlaylists;
                        case kRecommended: return iLocalisation.RecommendedPlaylists;
                        case kLocal: return iLocalisation.LocalPlaylists;
                        case kExclusive: return iLocalisation.ExclusivePlaylists;
                        default: return aRoot.Name; // Should not be localised
                    }
                case "tracks":
                    switch (aRoot.Path) {
                        case kNew: return iLocalisation.NewTracks;
                        case kRecommended: return iLocalisation.RecommendedTracks;
                        case kTop: return iLocalisation.TopTracks;
                        case kLocal: return iLocalisation.LocalTracks;
                        default: return aRoot.Name; // Should not be localised
                    }
            }

            // This is reached only for an item kind other than the three handled above.
            return aRoot.Name;
        }

        private void ListFavourites(CancellationToken aCancellationToken, Action aCallback)
        {
            // Builds a fixed five-entry menu without a network call. All entries share a root
            // datum named favourites and carry their leaf type's name as the level1 key. Two
            // entries both use the playlist key, and BrowseFavouritesLevel1 tells them apart by
            // title.
            IMediaDatum fakeRootDatum = CreateListRootDatum(ETidalBrowseRoot.favourites.ToString());
            this.CreateSnapshot<IMediaDatum>(() =>
            {
                var data = new List<IMediaDatum>();
                data.Add(iFactory.CreateContainer(fakeRootDatum, kLevel1, EDatumType.album.ToString(), iLocalisation.FavouriteAlbums, string.Empty,
                                                  new ITag[] { iTagManager.Container.Title, iTagManager.Audio.Album }));
                data.Add(iFactory.CreateContainer(fakeRootDatum, kLevel1, EDatumType.artist.ToString(), iLocalisation.FavouriteArtists, string.Empty,
                                                  new ITag[] { iTagManager.Container.Title, iTagManager.Audio.Artist, iTagManager.Audio.Album }));
                data.Add(iFactory.CreateContainer(fakeRootDatum, kLevel1, EDatumType.playlist.ToString(), iLocalisation.FavouritePlaylists, string.Empty,
                                                  new ITag[] { iTagManager.Container.Title, iTagManager.Playlist.Playlist }));
                data.Add(iFactory.CreateContainer(fakeRootDatum, kLevel1, EDatumType.track.ToString(), iLocalisation.FavouriteTracks, string.Empty,
                                                  new ITag[] { iTagManager.Container.Title }));
                data.Add(iFactory.CreateContainer(fakeRootDatum, kLevel1, EDatumType.playlist.ToString(), iLocalisation.UserPlaylists, string.Empty,
                                                    new ITag[] { iTagManager.Container.Title, iTagManager.Playlist.Playlist }));
                // The list is complete already, so a finished task is returned for
                // DoCreateSnapshot to continue from.
                return Task.FromResult<ISnapshot<IMediaDatum>>(new ListSnapshot<IMediaDatum>(data));
            }, aDatum2 => aDatum2, new ITag[] {}, aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
        }
        

        private void ListGenres(CancellationToken aCancellationToken, Action aCallback)
        {
            // Each genre root becomes a level1 container under a genres root datum, keyed by its
            // path. Browse finds no level2 key on it and sends it to BrowseGenresLevel1. The
            // Folder tag is the same marker that genre tabs get from CreateMixedContentTypeMarker.
            ITag[] tags = new ITag[] { iTagManager.Audio.Genre, iTagManager.System.Folder };

            this.CreateSnapshot<IBrowseRoot>(() => iClient.GetBrowseRoots(type: ETidalBrowseRoot.genres.ToString(), cancellationToken: aCancellationToken),
                                 (aBrowseRoot) =>
                                 {
                                     // Artwork for these containers is taken at medium resolution,
                                     // through GetArtworkUri.
                                     var artworkUri = GetArtworkUri(aBrowseRoot);

                                     // The tags on the datum ultimately determine its type (not the type passed as constructor arg).
                                     return iFactory.CreateContainer(CreateListRootDatum(ETidalBrowseRoot.genres.ToString()), kLevel1, aBrowseRoot.Path, aBrowseRoot.Name, artworkUri, tags);
                                 }, new ITag[] {}, aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
        }

        private void ListPlaylists(CancellationToken aCancellationToken, Action aCallback)
        {
            // Mood roots become playlist-tagged containers under a moods root datum. Browse always
            // sends them to BrowseLeafType with the playlist type.
            ITag[] tags = new ITag[] { iTagManager.Container.Title, iTagManager.Playlist.Playlist }; 

            this.CreateSnapshot<IBrowseRoot>(() => iClient.GetBrowseRoots(type: ETidalBrowseRoot.moods.ToString(), cancellationToken: aCancellationToken),
                                 (aBrowseRoot) =>
                                 {
                                     var artworkUri = GetArtworkUri(aBrowseRoot);

                                     // The tags on the datum ultimately determine its type (not the type passed as constructor arg).
                                     return iFactory.CreateContainer(CreateListRootDatum(ETidalBrowseRoot.moods.ToString()), kLevel1, aBrowseRoot.Path, aBrowseRoot.Name, artworkUri, tags);
                                 }, new ITag[] {}, aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));

        }

        private Task<IFragment<IBrowseRoot>> FetchBrowseRootFragment(String aType, CancellationToken aCancellationToken)
        {
            // Turns the callback-based snapshot Read into a task. The task completes with the
            // fragment covering items 0 to Total, or fails with the read's exception. A fault in
            // GetBrowseRoots is copied onto the returned task.
            var tcs = new TaskCompletionSource<IFragment<IBrowseRoot>>();

            iClient.GetBrowseRoots(aType, aCancellationToken)
                .ContinueWith((Task<ISnapshot<IBrowseRoot>> t) =>
                {
                    if (t.IsFaulted)
                    {
                        tcs.SetException(t.Exception);
                        return;
                    }
                    else if (t.IsCanceled)
                    {
                        tcs.SetCanceled();
                        return;
                    }

                    var snapshot = t.Result;
                    // All items are requested in one read, so the first fragment callback carries
                    // the whole list. The final callback has nothing to do because the result has
                    // already been set.
                    snapshot.Read(0, snapshot.Total, aCancellationToken,
                        (IFragment<IBrowseRoot> aFragment) =>
                        {
                            tcs.SetResult(aFragment);
                        },
                        (Exception aException) =>
                        {
                            tcs.SetException(aException);
                        },
                        () =>
                        {
                        });
                },
                aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);

            return tcs.Task;
        }

        /// <summary>
        /// Album is tested before Playlist, and anything else is treated as tracks. For example,
        /// the Title-only tracks container from ListTidalBrowseRoot lands on track.
        /// </summary>
        private void BrowseVariableLeafType(IMediaDatum aDatum, String aRoot, String aPath, CancellationToken aCancellationToken, Action aCallback) {
            EDatumType type;

            if (aDatum.Type.Contains(iTagManager.Audio.Album))
            {
                type = EDatumType.album;
            }
            else if (aDatum.Type.Contains(iTagManager.Playlist.Playlist))
            {
                type = EDatumType.playlist;
            }
            else
            {
                type = EDatumType.track;
            }

            BrowseLeafType(aDatum, aRoot, aPath, type, aCancellationToken, aCallback);
        }

        private void BrowseFavouritesLevel1(IMediaDatum aDatum, EDatumType aLeafType, CancellationToken aCancellationToken, Action aCallback)
        {
            // Each case signals its favourites collection and then builds a snapshot watching that
            // same tag. A later change to that collection therefore rebuilds the list through
            // CreateSnapshot's subscription.
            switch (aLeafType)
            {
                case EDatumType.album:
                    iFavouritesManager.Signal(iTagManager.Audio.Album, true);

                    // Declared in the first case and assigned in the later ones, because the
                    // sections of a switch share one scope.
                    ITag[] tags = new ITag[] { iTagManager.Audio.Album };
                    
                    this.CreateSnapshot<IAlbum>(() => iClient.GetUserFavouriteAlbums(null, aCancellationToken),
                                                aItem => iFactory.CreateAlbum(aDatum, aItem), tags,
                                                aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
                    break;
                case EDatumType.artist:
                    iFavouritesManager.Signal(iTagManager.Audio.Artist, true);

                    tags = new ITag[] { iTagManager.Audio.Artist };
                    
                    this.CreateSnapshot<IArtist>(() => iClient.GetUserFavouriteArtists(null, aCancellationToken),
                                                 aItem => iFactory.CreateArtist(aDatum, aItem), tags,
                                                 aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
                    break;
                case EDatumType.playlist:
                    iFavouritesManager.Signal(iTagManager.Playlist.Playlist, true);

                    tags = new ITag[] { iTagManager.Playlist.Playlist };
                    // The two playlist entries from ListFavourites differ only in title. A title
                    // equal to FavouritePlaylists lists favourite playlists, and any other title,
                    // such as the UserPlaylists entry, lists the user's own playlists. This relies
                    // on the two localised strings being different.
                    if (aDatum[iTagManager.Container.Title].Value == iLocalisation.FavouritePlaylists)
                    {
                        this.CreateSnapshot<IPlaylist>(() => iClient.GetUserFavouritePlaylists(null, aCancellationToken),
                                                 aItem => iFactory.CreatePlaylist(aDatum, aItem),
                                                 tags, aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
                    }
                    else
                    {
                        this.CreateSnapshot<IPlaylist>(() => iClient.GetUserPlaylists(null, aCancellationToken),
                                                 aItem => iFactory.CreatePlaylist(aDatum, aItem),
                                                 tags, aCancellationToken,
                                                 aCallback: CreateSnapshotCallback(aCallback));
                    }
                    break;
                case EDatumType.track:
                    iFavouritesManager.Signal(iTagManager.Audio.Track, true);

                    tags = new ITag[] { iTagManager.Audio.Track };
                    
                    this.CreateSnapshot<ITrack>(() => iClient.GetUserFavouriteTracks(null, aCancellationToken),
                                                aItem => iFactory.CreateTrack(aDatum, aItem), tags,
                                                aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
                    break;
                default:
                    Do.Assert(false);
                    break;
            }
        }

        private void BrowseGenresLevel1(IMediaDatum aDatum, string aRoot, String aPath, CancellationToken aCancellationToken, Action aCallback)
        {
            // Builds the tabs for one genre. It refetches the genre roots, finds the root whose
            // path matches the chosen container, and adds a level2 container for each kind that
            // root has. Each tab's key is a leaf type name, which Browse parses to choose
            // BrowseLeafType's query.
            this.CreateSnapshot<IMediaDatum>(() =>
            {
                return this.iClient.GetBrowseRoots(type: aRoot, cancellationToken: aCancellationToken)
                    .ContinueWith<ISnapshot<IMediaDatum>>((Task<ISnapshot<IBrowseRoot>> t) => 
                    {
                        if (t.IsFaulted)
                        {
                            // Rethrowing faults this continuation, so DoCreateSnapshot's failure
                            // continuation reports the error.
                            throw t.Exception.GetBaseException();
                        }

                        var browseRootSnapshot = t.Result;

                        IFragment<IBrowseRoot> fragment = null;
                        // Blocks this continuation until one of Read's callbacks sets the handle,
                        // which turns the callback read into a plain result.
                        using (var waitHandle = new ManualResetEventSlim(false))
                        {
                            browseRootSnapshot.Read(0, browseRootSnapshot.Total, aCancellationToken,
                            (IFragment<IBrowseRoot> frag) =>
                            {
                                fragment = frag;
                                waitHandle.Set();
                            },
                            (Exception ex) =>
                            {
                                // The read error is reported through OnError, and fragment is left
                                // null.
                                this.OnError(ex);
                                waitHandle.Set();
                            },
                            () =>
                            {
                                // Nothing to do in terminal callback
                            });

                            waitHandle.Wait();
                        }

                        // There is guaranteed to be one matching datum
                        IBrowseRoot browseRoot = fragment.Data.Where(x => x.Path == aPath).Single();

                        List<IMediaDatum> data = new List<IMediaDatum>();

                        
                        // Get the artwork-uri from the GenreBrowse folder menu option, which has the same path as the desired result datum directory
                        var artworkUri = aDatum[iTagManager.Container.Artwork].Value;

                        // The tab tags are the Folder marker plus the leaf tags. For example, the
                        // artists tab gets Folder, Artist and Album.
                        if (browseRoot.HasAlbums)
                        {
                            data.Add(iFactory.CreateContainer(
                                        parent: aDatum,
                                        type: kLevel2,
                                        key: EDatumType.album.ToString(),
                                        value: iLocalisation.AlbumTab,
                                        artworkUri: artworkUri,
                                        tags: AppendTagsForLeafType(EDatumType.album, CreateMixedContentTypeMarker())));
                                        
                        }
                        if (browseRoot.HasArtists)
                        {
                            data.Add(iFactory.CreateContainer(
                                        parent: aDatum,
                                        type: kLevel2,
                                        key: EDatumType.artist.ToString(),
                                        value: iLocalisation.ArtistTab,
                                        artworkUri: artworkUri,
                                        tags: AppendTagsForLeafType(EDatumType.artist, CreateMixedContentTypeMarker())));
                        }
                        if (browseRoot.HasPlaylists)
                        {
                            data.Add(iFactory.CreateContainer(
                                        parent: aDatum,
                                        type: kLevel2,
                                        key: EDatumType.playlist.ToString(),
                                        value: iLocalisation.PlaylistTab,
                                        artworkUri: artworkUri,
                                        tags: AppendTagsForLeafType(EDatumType.playlist, CreateMixedContentTypeMarker())));
                        }
                        if (browseRoot.HasTracks)
                        {
                            data.Add(iFactory.CreateContainer(
                                        parent: aDatum,
                                        type: kLevel2,
                                        key: EDatumType.track.ToString(),
                                        value: iLocalisation.TrackTab,
                                        artworkUri: artworkUri,
                                        tags: AppendTagsForLeafType(EDatumType.track, CreateMixedContentTypeMarker())));
                        }

                        return new ListSnapshot<IMediaDatum>(data);
                    }, aCancellationToken);
            }, aDatum2 => aDatum2, new ITag[] {}, aCancellationToken, aCallback: CreateSnapshotCallback(aCallback));
        }

        private void BrowseLeafType(IMediaDatum aDatum, string aRoot, String aPath, EDatumType aDatumType, CancellationToken aToken, Action aCallback)
        {
            // Fetches items of one kind under the given root and path, each with aDatum as its
            // parent. The watched favourites tag is just that kind, so only changes to it rebuild
            // the list.
            switch (aDatumType)
            {
                case EDatumType.album:
                    ITag[] tags = new ITag[] { iTagManager.Audio.Album };
                    this.CreateSnapshot<IAlbum>(() => iClient.BrowseAlbums(rootType:aRoot, path:aPath, cancellationToken: aToken),
                                                aItem => iFactory.CreateAlbum(aDatum, aItem), tags, aToken,
                                                aCallback: CreateSnapshotCallback(aCallback));
                    break;
                case EDatumType.artist:
                    tags = new ITag[] { iTagManager.Audio.Artist };
                    this.CreateSnapshot<IArtist>(() => iClient.BrowseArtists(rootType:aRoot, path:aPath, cancellationToken: aToken),
                                                 aItem => iFactory.CreateArtist(aDatum, aItem), tags, aToken,
                                                 aCallback: CreateSnapshotCallback(aCallback));
                    break;
                case EDatumType.playlist:
					tags = new ITag[] { iTagManager.Playlist.Playlist };
					this.CreateSnapshot<IPlaylist>(() => iClient.BrowsePlaylists(rootType:aRoot, path:aPath, cancellationToken: aToken),
                                                 aItem => iFactory.CreatePlaylist(aDatum, aItem), tags, aToken,
                                                 aCallback: CreateSnapshotCallback(aCallback));
                    break;
                case EDatumType.track:
                    tags = new ITag[] { iTagManager.Audio.Track };
                    this.CreateSnapshot<ITrack>(() => iClient.BrowseTracks(rootType:aRoot, path:aPath, cancellationToken: aToken),
                                                aItem => iFactory.CreateTrack(aDatum, aItem), tags, aToken,
                                                aCallback: CreateSnapshotCallback(aCallback));
                    break;
                default:
                    Do.Assert(false);
                    break;
            }
        }

        public void Dispose()
        {
            // The dispose handler is disposed first. The current request's source is then
            // cancelled so pending continuations skip delivery, and the favourites subscription is
            // dropped so no rebuild is triggered.
            iWatchableThread.Assert();
            
            iDisposeHandler.Dispose();
            if (iCancellationTokenSource != null)
            {
                iCancellationTokenSource.Cancel();
                iCancellationTokenSource = null;
            }
            if (iFavouritesWatcher != null)
            {
                iFavouritesWatcher.Dispose();
                iFavouritesWatcher = null;
            }
        }

        private ITag[] CreateMixedContentTypeMarker()
        {
            // Returns a new single-element array holding the Folder tag. It is used as the base
            // tags of the genre tabs.
            return new ITag[] { iTagManager.System.Folder };
        }

        private ITag[] AppendTagsForLeafType(EDatumType aLeafType, params ITag[] aContainerTags)
        {
            // The container tags come first, followed by the leaf tags. Album gives [marker,
            // Album] and artist gives [marker, Artist, Album]. A null or empty container list is
            // skipped, and an unlisted leaf type adds nothing.
            var tags = new List<ITag>();

            if (aContainerTags != null && aContainerTags.Length > 0)
            {
                tags.AddRange(aContainerTags);
            }

            switch (aLeafType)
            {
                case EDatumType.album:
                    tags.Add(iTagManager.Audio.Album);
                    break;
                case EDatumType.artist:
                    tags.Add(iTagManager.Audio.Artist);
                    tags.Add(iTagManager.Audio.Album);
                    break;
                case EDatumType.playlist:
                    tags.Add(iTagManager.Playlist.Playlist);
                    break;
                case EDatumType.track:
                    tags.Add(iTagManager.Audio.Track);
                    break;
            }

            return tags.ToArray();
        }

        private String GetArtworkUri(IBrowseRoot aRoot)
        {
            // Images on these containers default to have librarian -> right hand side -> medium to small 
            return aRoot.ArtworkUri(EArtworkResolution.medium);
        }

        private IMediaDatum CreateListRootDatum(String aRootType)
        {
            // Creates a parentless container whose kRoot key and value are both the root name, for
            // example "genres". It is the top of the chain that Browse searches.
            return iFactory.CreateContainer(null, kRoot, aRootType, aRootType, null, new ITag[] {});
        }

        private Action<IWatchableSnapshot<IMediaDatum>> CreateSnapshotCallback(Action aCallback)
        {
            // The snapshot is stored before the caller's callback runs, so reading Snapshot inside
            // that callback already returns the new list.
            Action<IWatchableSnapshot<IMediaDatum>> callback = (IWatchableSnapshot<IMediaDatum> aSnapshot) =>
            {
                iWatchableThread.Assert();
                iTidalSnapshot = aSnapshot;

                aCallback();
            };

            return callback;
        }

        private void CreateSortedSnapshot<T>(Func<Task<ISnapshot<T>>> aSnapshotFn,
                                             Func<T, IMediaDatum> aFactoryFn,
                                             IComparer<IMediaDatum> aComparer,
                                             IEnumerable<ITag> favouritesToWatch,
                                             CancellationToken aCancellationToken, Action<IWatchableSnapshot<IMediaDatum>> aCallback)
        {
            // Sort the snapshot when it's been created.
            var snapshotCallback = new Action<IWatchableSnapshot<IMediaDatum>>(
                (IWatchableSnapshot<IMediaDatum> aSnapshot) =>
                {
                    // Wraps the callback so that each built snapshot, including those rebuilt by
                    // the favourites subscription, is sorted with the comparer before delivery. A
                    // faulted sort is reported unless the request was cancelled. A cancelled sort
                    // does nothing because of NotOnCanceled.
                    aSnapshot.Sort(aComparer, aCancellationToken).ContinueWith((Task<IWatchableSnapshot<IMediaDatum>> task) =>
                    {
                        if (task.IsFaulted)
                        {
                            if (!aCancellationToken.IsCancellationRequested)
                            {
                                this.OnError(task.Exception);
                            }
                            return;
                        }
                        // Perform the callback on the correct thread.
                        iWatchableThread.Schedule(() =>
                        {
                            // Don't bother giving the callback if we're cancelled.
                            if (!aCancellationToken.IsCancellationRequested)
                            {
                                // The token is checked again on the watchable thread because
                                // cancellation can arrive between the end of the sort and this
                                // scheduled call.
                                aCallback(task.Result);
                            }
                        });
                    }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
                });

            this.CreateSnapshot(aSnapshotFn, aFactoryFn, favouritesToWatch, aCancellationToken, snapshotCallback);
        }

        private void CreateSnapshot<T>(Func<Task<ISnapshot<T>>> aSnapshotFn,
                                       Func<T, IMediaDatum> aFactoryFn,
                                       IEnumerable<ITag> favouritesToWatch,
                                       CancellationToken aCancellationToken, Action<IWatchableSnapshot<IMediaDatum>> aCallback)
        {
            // Runs on the watchable thread, and only while not disposed. It replaces the
            // favourites subscription with one for favouritesToWatch, signals each watched tag and
            // builds the snapshot once. Whenever the manager reports a change that includes any
            // watched tag, the build reruns with the same function and callback. An empty tag
            // list, as menus use, means Any is always false and no rebuild happens.
            iWatchableThread.Schedule(() =>
            {
                iDisposeHandler.WhenNotDisposed(() =>
                {
                    // Dropping the previous request's subscription stops favourites changes from
                    // rebuilding a list the user has already left.
                    if (iFavouritesWatcher != null)
                    {
                        iFavouritesWatcher.Dispose();
                        iFavouritesWatcher = null;
                    }

                    foreach (var tag in favouritesToWatch)
                    {
                        iFavouritesManager.Signal(tag);
                    }

                    iFavouritesWatcher = iFavouritesManager.WhenFavouritesChange.Where(
                            updatedCollections =>
                            {
                                return favouritesToWatch.Any(x => updatedCollections.Contains(x));
                            }).Subscribe(
                                _ => {
                                    DoCreateSnapshot(aSnapshotFn, aFactoryFn, aCancellationToken, aCallback);
                                });
                    
                    // Build the snapshot initially, even if we haven't had any events
                    DoCreateSnapshot(aSnapshotFn, aFactoryFn, aCancellationToken, aCallback);
                });
            });
        }
        
         /// <summary>
         /// Runs the query and splits its outcome between two continuations. Success is delivered
         /// on the watchable thread as a WatchableSnapshot over the result and factory function.
         /// Failure is reported unless cancelled. A throw from aSnapshotFn itself is caught and
         /// reported the same way. A null result delivers nothing.
         /// </summary>
         private void DoCreateSnapshot<T>(Func<Task<ISnapshot<T>>> aSnapshotFn,
                                       Func<T, IMediaDatum> aFactoryFn,
                                       CancellationToken aCancellationToken, Action<IWatchableSnapshot<IMediaDatum>> aCallback)
        {
            try
            {
                var task = aSnapshotFn.Invoke();
                // OnlyOnRanToCompletion plus the token means a cancelled request never schedules
                // delivery. The token is checked again on the thread in case cancellation comes
                // after scheduling.
                task.ContinueWith((aTask) =>
                {
                    iWatchableThread.Schedule(() =>
                    {
                        if (aCancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        if (aTask.Result != null)
                        {
                            aCallback(new WatchableSnapshot<T>(iWatchableThread, aTask.Result, aFactoryFn,
                                                               OnError, () => { }));
                        }
                    });
                }, aCancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

                // This continuation has no token and runs for both faulted and cancelled tasks.
                // Only faults are reported, using the first inner exception of the aggregate.
                task.ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                    {
                        AggregateException ae = t.Exception;
                        if (!aCancellationToken.IsCancellationRequested)
                        {
                            this.OnError(ae.InnerException);
                        }
                    }
                }, TaskContinuationOptions.NotOnRanToCompletion);
            }
            catch (Exception ex)
            {
                if (!aCancellationToken.IsCancellationRequested)
                {
                    // Unwraps one level when the caught exception wraps another.
                    this.OnError(ex.InnerException ?? ex);
                }
            }
        }

        private void OnError(Exception aException)
        {
            // Errors are passed to the watchable thread and dropped once the session is disposed
            // or no Error action is set. The handler always receives the innermost base exception.
            iWatchableThread.Schedule(() =>
            {
                iDisposeHandler.WhenNotDisposed(() =>
                {
                    if (iErrorAction != null)
                    {
                        iErrorAction(aException.GetBaseException());
                    }
                });
            });
        }
    }
}
