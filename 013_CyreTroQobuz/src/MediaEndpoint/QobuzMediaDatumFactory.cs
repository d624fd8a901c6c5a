/*
 * Turns Qobuz albums, artists, playlists and tracks, and the fixed lists of the browse tabs, into
 * media datums through a BrowseTreeSupport built around the root id. Each Create method first
 * makes the datum with its key id and then adds tags. Optional values go through Add, which drops
 * null or empty strings, so the datum lacks that tag rather than holding an empty value. A track
 * falls back on its parent datum's album title and artwork when its own album data lacks them.
 */
using System.Linq;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;

namespace CyreTro.Qobuz.MediaEndpoint
{
    /// <summary>
    /// Makes the browse datums of the Qobuz endpoint: lists are containers keyed by their list name,
    /// items carry their Qobuz id in their path, so Browse can read both back.
    /// </summary>
    internal class QobuzMediaDatumFactory
    {
        /// <summary>
        /// A list datum stores its list name under this key, and the session's Browse reads it back
        /// with Support.Search.
        /// </summary>
        internal const string kList = "list";

        readonly ITagManager iTagManager;

        public QobuzMediaDatumFactory(string aRootId, ITagManager aTagManager)
        {
            iTagManager = aTagManager;
            // The session reaches this same support object through the Support property, to read
            // datum types and key ids.
            Support = new BrowseTreeSupport(aRootId, aTagManager);
        }

        public IBrowseTreeSupport Support { get; }

        public IMediaDatum CreateList(string aList, string aTitle, params ITag[] aTags)
        {
            // The tag array is the container title tag followed by aTags. For the favourite
            // artists list that gives Title, Artist, Album.
            var datum = Support.CreateContainer(null, kList, aList, new[] { iTagManager.Container.Title }.Concat(aTags).ToArray());
            datum.Add(iTagManager.Container.Title, aTitle);
            return datum;
        }

        public IMediaDatum CreateAlbum(IMediaDatum aParent, IAlbum aAlbum)
        {
            // Album ids are already strings, so they become the key id as they are.
            var datum = Support.CreateAlbum(aParent, aAlbum.Id);
            datum.Add(iTagManager.Audio.AlbumTitle, aAlbum.Title);
            Add(datum, iTagManager.Audio.Artist, aAlbum.Artist?.Name);
            Add(datum, iTagManager.Audio.AlbumArtist, aAlbum.Artist?.Name);
            Add(datum, iTagManager.Audio.Artwork, aAlbum.Image?.Large);
            Add(datum, iTagManager.Audio.Genre, aAlbum.Genre?.Name);
            return datum;
        }

        public IMediaDatum CreateArtist(IMediaDatum aParent, IArtist aArtist)
        {
            var datum = Support.CreateArtist(aParent, aArtist.Id);
            datum.Add(iTagManager.Audio.Artist, aArtist.Name);
            // The artist's own Picture wins; the large image is used only when Picture is null.
            Add(datum, iTagManager.Audio.Artwork, aArtist.Picture ?? aArtist.Image?.Large);
            return datum;
        }

        public IMediaDatum CreatePlaylist(IMediaDatum aParent, IPlaylist aPlaylist)
        {
            // Playlist ids are not strings here, so ToString gives the key id.
            var datum = Support.CreatePlaylist(aParent, aPlaylist.Id.ToString());
            datum.Add(iTagManager.Playlist.Title, aPlaylist.Name);
            Add(datum, iTagManager.Container.Description, aPlaylist.Description);
            // The first 300-size image is preferred, then the first general image. If both are
            // null or empty the value is null, and Add skips it.
            Add(datum, iTagManager.Audio.Artwork, aPlaylist.Images300?.FirstOrDefault() ?? aPlaylist.Images?.FirstOrDefault());
            return datum;
        }

        /// <summary>
        /// A track plays from its qobuz:// uri; the album it is listed under fills in what the track lacks.
        /// </summary>
        public IMediaDatum CreateTrack(IMediaDatum aParent, ITrack aTrack)
        {
            var datum = Support.CreateTrack(aParent, aTrack.Id);
            datum.Add(iTagManager.Audio.Title, aTrack.Title);
            datum.Add(iTagManager.Audio.Uri, "qobuz://track?trackId=" + aTrack.Id);
            // Duration and track number are added directly because ToString on them always gives
            // text. A zero value is therefore stored as "0".
            datum.Add(iTagManager.Audio.Duration, aTrack.Duration.ToString());
            datum.Add(iTagManager.Audio.Track, aTrack.TrackNumber.ToString());
            Add(datum, iTagManager.Audio.Artist, aTrack.Performer?.Name ?? aTrack.Album?.Artist?.Name);
            // aParent is null for search results. In that case the fallback is null too, and the
            // tag is left out.
            Add(datum, iTagManager.Audio.AlbumTitle, aTrack.Album?.Title ?? aParent?[iTagManager.Audio.AlbumTitle]?.Value);
            Add(datum, iTagManager.Audio.AlbumArtist, aTrack.Album?.Artist?.Name);
            Add(datum, iTagManager.Audio.Artwork, aTrack.Album?.Image?.Large ?? aParent?[iTagManager.Audio.Artwork]?.Value);
            return datum;
        }

        /// <summary>
        /// Empty and null values are both skipped.
        /// </summary>
        static void Add(MediaDatum aDatum, ITag aTag, string aValue)
        {
            if (!string.IsNullOrEmpty(aValue))
            {
                aDatum.Add(aTag, aValue);
            }
        }
    }
}
