/*
 * Keeps, for each of four kinds of favourite, the ids the TIDAL account currently holds, and turns
 * add, remove and refresh requests into client calls. The constructor registers one Collection per
 * kind, keyed by that kind's tag. Each datum is mapped to its tag and key id through the shared
 * browse-tree support. A refresh fetches the whole favourites summary once and lets each
 * Collection compare its own slice, reporting back only the kinds whose ids changed. Every client
 * call carries the endpoint's cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// The user's TIDAL favourites: albums, artists, playlists and tracks, each kept as the ids the
    /// service holds. A refresh reads all ids in one call and reports the kinds that changed.
    /// </summary>
    internal class TidalFavouritesManager : FavouritesManagerBase
    {
        private static readonly TimeSpan kRefreshTimeout = TimeSpan.FromMinutes(5);

        private readonly TidalClient iClient;
        private readonly IBrowseTreeSupport iSupport;
        private readonly CancellationToken iCancellationToken;

        public TidalFavouritesManager(TidalClient aClient, IBrowseTreeSupport aSupport, CancellationToken aCancellationToken)
            : base(kRefreshTimeout)
        {
            iClient = aClient;
            iSupport = aSupport;
            iCancellationToken = aCancellationToken;

            // Album, artist and track ids are parsed as unsigned numbers before each call, while
            // playlist ids are passed on as strings. Each selector picks that kind's list out of
            // the summary.
            RegisterFavourites(new IFavouritesCollection[]
            {
                new Collection(this, tagManager.Audio.Album, s => s.Albums, id => iClient.AddUserFavouriteAlbum(uint.Parse(id), iCancellationToken), id => iClient.DeleteUserFavouriteAlbum(uint.Parse(id), iCancellationToken)),
                new Collection(this, tagManager.Audio.Artist, s => s.Artists, id => iClient.AddUserFavouriteArtist(uint.Parse(id), iCancellationToken), id => iClient.DeleteUserFavouriteArtist(uint.Parse(id), iCancellationToken)),
                new Collection(this, tagManager.Playlist.Playlist, s => s.Playlists, id => iClient.AddUserFavouritePlaylist(id, iCancellationToken), id => iClient.DeleteUserFavouritePlaylist(id, iCancellationToken)),
                new Collection(this, tagManager.Audio.Track, s => s.Tracks, id => iClient.AddUserFavouriteTrack(uint.Parse(id), iCancellationToken), id => iClient.DeleteUserFavouriteTrack(uint.Parse(id), iCancellationToken))
            });
        }

        /// <summary>
        /// Albums, artists, playlists and tracks of this endpoint can be favourited; containers
        /// cannot.
        /// </summary>
        public override bool CanFavourite(IMediaDatum datum)
        {
            // Null is rejected before the support is asked. A supported datum still fails when its
            // type is none of the four kinds, such as a container.
            return datum != null && iSupport.Supports(datum) && GetTypeFromDatum(datum) != null;
        }

        public override bool IsFavourited(IMediaDatum datum)
        {
            // CanFavourite is checked first, so the lookup only runs with a non-null tag that
            // names a registered collection.
            return CanFavourite(datum) && collections[GetTypeFromDatum(datum)].FavouriteIds.Contains(GetIdFromDatum(datum));
        }

        protected override ITag GetTypeFromDatum(IMediaDatum datum)
        {
            switch (iSupport.GetDatumType(datum))
            {
                case EDatumType.album: return tagManager.Audio.Album;
                case EDatumType.artist: return tagManager.Audio.Artist;
                case EDatumType.playlist: return tagManager.Playlist.Playlist;
                case EDatumType.track: return tagManager.Audio.Track;
            }
            return null;
        }

        protected override string GetIdFromDatum(IMediaDatum datum)
        {
            return iSupport.GetKeyId(datum);
        }

        /// <summary>
        /// One request covers all four kinds. Each collection compares its slice with what it held,
        /// so an unchanged kind is not reported.
        /// </summary>
        protected override async Task DoRefreshFavourites(List<ITag> updatedCollections)
        {
            var summary = await iClient.GetUserFavourites(iCancellationToken).ConfigureAwait(false);
            foreach (Collection collection in collections.Values)
            {
                if (collection.Update(summary))
                {
                    updatedCollections.Add(collection.Type);
                }
            }
        }

        /// <summary>
        /// The ids of one kind; a refresh of any kind refreshes them all.
        /// </summary>
        private class Collection : IFavouritesCollection
        {
            private readonly TidalFavouritesManager iManager;
            private readonly Func<FavouritesSummary, List<string>> iSelect;
            private readonly Func<string, Task<bool>> iAdd;
            private readonly Func<string, Task<bool>> iRemove;
            /// <summary>
            /// The array is replaced as a whole and never edited, so a reader of FavouriteIds sees
            /// either the old set or the new one.
            /// </summary>
            private volatile string[] iIds;

            public Collection(TidalFavouritesManager aManager, ITag aType, Func<FavouritesSummary, List<string>> aSelect, Func<string, Task<bool>> aAdd, Func<string, Task<bool>> aRemove)
            {
                iManager = aManager;
                Type = aType;
                iSelect = aSelect;
                iAdd = aAdd;
                iRemove = aRemove;
                iIds = new string[0];
            }

            public ITag Type { get; }

            public IEnumerable<string> FavouriteIds => iIds;

            public void Refresh(bool aForced)
            {
                iManager.RefreshFavourites(aForced);
            }

            public Task<bool> AddFavourite(string aId)
            {
                return iAdd(aId);
            }

            public Task<bool> RemoveFavourite(string aId)
            {
                return iRemove(aId);
            }

            /// <summary>
            /// True when the ids differ from those held.
            /// </summary>
            public bool Update(FavouritesSummary aSummary)
            {
                // A missing list counts as empty, so a kind absent from the summary clears its
                // ids.
                var ids = (iSelect(aSummary) ?? new List<string>()).ToArray();
                // Order counts here: the same ids in a new order, such as [a, b] after [b, a], are
                // reported as a change.
                if (ids.SequenceEqual(iIds))
                {
                    return false;
                }
                iIds = ids;
                return true;
            }

            public void Dispose()
            {
            }
        }
    }
}
