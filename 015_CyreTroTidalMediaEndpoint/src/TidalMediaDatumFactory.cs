/*
 * Builds browse datums from TIDAL albums, tracks, artists, playlists and containers. The shared
 * browse-tree support creates each datum with its key, and this class fills in the tags that the
 * browse screens and comparers read. Optional values go through AddIfPresent, so a null or empty
 * artist name, album title, description or artwork address leaves that tag out instead of adding
 * it empty. An album's Year tag and a track's Disc and Track tags are the numbers that
 * ArtistAlbumComparer and AlbumTrackComparer sort by.
 */
using System.Collections.Generic;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// Turns TIDAL items into browse-tree datums under the endpoint's root. Tracks are played by
    /// their "tidal://" address; artwork is the medium size.
    /// </summary>
    internal class TidalMediaDatumFactory
    {
        private readonly ITagManager iTagManager;

        public TidalMediaDatumFactory(ITagManager aTagManager, IBrowseTreeSupport aSupport)
        {
            iTagManager = aTagManager;
            Support = aSupport;
        }

        public IBrowseTreeSupport Support { get; }

        /// <summary>
        /// The container's path gains "type/key"; value is its title.
        /// </summary>
        public IMediaDatum CreateContainer(IMediaDatum parent, string type, string key, string value, string artworkUri, ITag[] tags)
        {
            var datum = Support.CreateContainer(parent, type, key, tags);
            datum.Add(iTagManager.Container.Title, value);
            AddIfPresent(datum, iTagManager.Container.Artwork, artworkUri);
            return datum;
        }

        /// <summary>
        /// An album listed under its artist carries the artist's id as well.
        /// </summary>
        public IMediaDatum CreateAlbum(IMediaDatum aDatum, IAlbum aAlbum, string artistId = null)
        {
            // The album key is its numeric id as text. The extra artistId entry is passed only
            // when an artist id is given; otherwise null is passed.
            var datum = Support.CreateAlbum(aDatum, aAlbum.Id.ToString(), artistId == null ? null : new Dictionary<string, string> { { "artistId", artistId } });
            datum.Add(iTagManager.Audio.Title, aAlbum.Title);
            datum.Add(iTagManager.Audio.AlbumTitle, aAlbum.Title);
            AddIfPresent(datum, iTagManager.Audio.Artist, aAlbum.Artist?.Name);
            AddIfPresent(datum, iTagManager.Audio.Artwork, aAlbum.ArtworkUri(EArtworkResolution.medium));
            datum.Add(iTagManager.Audio.Tracks, aAlbum.NumberOfTracks.ToString());
            // Year is taken as the first four characters of the release date. A null or shorter
            // date adds no Year tag, and the album comparer then treats the album as year 0.
            if (aAlbum.ReleaseDate != null && aAlbum.ReleaseDate.Length >= 4)
            {
                datum.Add(iTagManager.Audio.Year, aAlbum.ReleaseDate.Substring(0, 4));
            }
            return datum;
        }

        /// <summary>
        /// Only a track listed in an album collection carries its disc and track number.
        /// </summary>
        public IMediaDatum CreateTrack(IMediaDatum aDatum, ITrack aTrack, bool listInAlbumsCollection = true)
        {
            var datum = Support.CreateTrack(aDatum, aTrack.Id.ToString());
            datum.Add(iTagManager.Audio.Title, aTrack.Title);
            AddIfPresent(datum, iTagManager.Audio.Artist, aTrack.Artist?.Name);
            AddIfPresent(datum, iTagManager.Audio.Album, aTrack.Album?.Title);
            AddIfPresent(datum, iTagManager.Audio.AlbumTitle, aTrack.Album?.Title);
            AddIfPresent(datum, iTagManager.Audio.Artwork, aTrack.Album?.ArtworkUri(EArtworkResolution.medium));
            datum.Add(iTagManager.Audio.Duration, aTrack.Duration.ToString());
            // Tracks shown outside an album pass false and get no Disc or Track tag, so
            // AlbumTrackComparer would rank them as disc 0, track 0.
            if (listInAlbumsCollection)
            {
                datum.Add(iTagManager.Audio.Disc, aTrack.VolumeNumber.ToString());
                datum.Add(iTagManager.Audio.Track, aTrack.TrackNumber.ToString());
            }
            datum.Add(iTagManager.Audio.Uri, "tidal://track?version=1&trackId=" + aTrack.Id);
            return datum;
        }

        public IMediaDatum CreateArtist(IMediaDatum datum, IArtist a)
        {
            var artist = Support.CreateArtist(datum, a.Id.ToString());
            artist.Add(iTagManager.Audio.Artist, a.Name);
            AddIfPresent(artist, iTagManager.Audio.Artwork, a.ArtworkUri(EArtworkResolution.medium));
            return artist;
        }

        public IMediaDatum CreatePlaylist(IMediaDatum datum, IPlaylist p)
        {
            // Playlists are keyed by their Uuid, not by a numeric id, which is why the favourites
            // manager passes playlist ids on without parsing them.
            var playlist = Support.CreatePlaylist(datum, p.Uuid);
            playlist.Add(iTagManager.Playlist.Title, p.Title);
            playlist.Add(iTagManager.Playlist.PlaylistTitle, p.Title);
            playlist.Add(iTagManager.Playlist.Tracks, p.NumberOfTracks.ToString());
            AddIfPresent(playlist, iTagManager.Audio.Description, p.Description);
            AddIfPresent(playlist, iTagManager.Audio.Artwork, p.ArtworkUri(EArtworkResolution.medium));
            return playlist;
        }

        private static void AddIfPresent(MediaDatum aDatum, ITag aTag, string aValue)
        {
            if (!string.IsNullOrEmpty(aValue))
            {
                aDatum.Add(aTag, aValue);
            }
        }
    }
}
